using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

namespace MinecraftBridger.Tests
{
    // Oda kartı (IcOdalar ItemTemplate): XAML'daki bağlamalar ile derlenmiş OdaModel (WPF yüklenmez).
    public class OdaKartiTests
    {
        private static string KokKlasor()
        {
            string d = AppContext.BaseDirectory;
            while (d != null && !File.Exists(Path.Combine(d, "src", "MainWindow.xaml"))) d = Path.GetDirectoryName(d);
            Assert.NotNull(d);
            return d;
        }

        private static string ExeYolu()
        {
            string exe = Path.Combine(KokKlasor(), "src", "bin", "Debug", "net48", "MinecraftBridger.exe");
            Assert.True(File.Exists(exe), "Önce src/ derlenmeli: " + exe);
            return exe;
        }

        // OdaModel'in public getter'ı olan özellikleri (exe'nin metadata'sından)
        private static HashSet<string> OdaModelOzellikleri()
        {
            var adlar = new HashSet<string>();
            using (var pe = new PEReader(File.OpenRead(ExeYolu())))
            {
                MetadataReader md = pe.GetMetadataReader();
                TypeDefinition tip = md.TypeDefinitions.Select(md.GetTypeDefinition)
                    .Single(t => md.GetString(t.Namespace) == "MinecraftBridger" && md.GetString(t.Name) == "OdaModel");
                foreach (PropertyDefinitionHandle h in tip.GetProperties())
                {
                    PropertyDefinition p = md.GetPropertyDefinition(h);
                    MethodDefinitionHandle getter = p.GetAccessors().Getter;
                    if (!getter.IsNil && (md.GetMethodDefinition(getter).Attributes & System.Reflection.MethodAttributes.MemberAccessMask) == System.Reflection.MethodAttributes.Public)
                        adlar.Add(md.GetString(p.Name));
                }
            }
            return adlar;
        }

        [Fact]
        public void OdaKartiSablonu_YalnizOdaModelOzelliklerineBaglanir()
        {
            XNamespace x = "http://schemas.microsoft.com/winfx/2006/xaml";
            XDocument xaml = XDocument.Load(Path.Combine(KokKlasor(), "src", "MainWindow.xaml"));
            XElement ic = xaml.Descendants().Single(e => e.Name.LocalName == "ItemsControl" && (string)e.Attribute(x + "Name") == "IcOdalar");
            XElement sablon = ic.Elements().Single(e => e.Name.LocalName == "ItemsControl.ItemTemplate");

            var baglananlar = new List<string>();
            foreach (XElement e in sablon.DescendantsAndSelf())
            {
                foreach (XAttribute a in e.Attributes())
                {
                    Match m = Regex.Match(a.Value, @"^\{Binding\s+(?:Path=)?([A-Za-z_][A-Za-z0-9_]*)");
                    if (m.Success) baglananlar.Add(m.Groups[1].Value);
                }
                if (e.Name.LocalName == "Binding" && e.Attribute("Path") != null) baglananlar.Add((string)e.Attribute("Path"));
            }

            HashSet<string> ozellikler = OdaModelOzellikleri();
            // Kartta görünmesi gereken düğmeler ve rozet de bağlı olmalı
            Assert.Subset(new HashSet<string>(baglananlar), new HashSet<string> { "KatilGorunumu", "YayinlaGorunumu", "DurumRozeti", "RozetGorunumu" });
            Assert.Empty(baglananlar.Where(b => !ozellikler.Contains(b)).Distinct());
        }

        // Doluluk kuralı: yeşil → amber (%75) → kırmızı + DOLU; oyuncu sayısı değişince kart bildirimi alır.
        [Fact]
        public void OdaKarti_DolulugaGoreRenkVeDugmeMetni()
        {
            Type tip = Assembly.LoadFrom(ExeYolu()).GetType("MinecraftBridger.OdaModel", true);
            object oda = Activator.CreateInstance(tip);
            var bildirilen = new List<string>();
            tip.GetEvent("PropertyChanged").AddEventHandler(oda, new System.ComponentModel.PropertyChangedEventHandler((s, e) => bildirilen.Add(e.PropertyName)));
            Func<int, int, string> kart = (aktif, maks) =>
            {
                tip.GetProperty("MaksOyuncu").SetValue(oda, maks);
                tip.GetProperty("AktifOyuncu").SetValue(oda, aktif);
                return tip.GetProperty("DurumRenkHex").GetValue(oda) + " " + tip.GetProperty("ButonMetni").GetValue(oda);
            };
            Assert.Equal("#43A047 KATIL", kart(1, 8));
            Assert.Equal("#FF9E22 KATIL", kart(6, 8));
            Assert.Equal("#D32F2F DOLU", kart(8, 8));
            Assert.Equal("#43A047 KATIL", kart(3, 0)); // maksimum bilinmiyor: dolu sayılmaz
            Assert.Contains("DurumRenkHex", bildirilen);
            Assert.Contains("ButonMetni", bildirilen);
        }
    }
}
