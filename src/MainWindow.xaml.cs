using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Threading.Tasks;
using Microsoft.Win32;
using System.Threading;
using System.Diagnostics;
using System.Management;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;

namespace MinecraftBridger
{
    public partial class MainWindow : Window
    {
        private static readonly string SUNUCU_IP = SunucuAdresiniOku();
        // host.txt ikinci satir true ise HTTPS/WSS; degilse gelistirme icin HTTP/WS
        private static readonly bool SUNUCU_SSL = SunucuSslOku();
        // host.txt 3. satir: port (bos ise 80/443)
        private static readonly int SUNUCU_PORT = SunucuPortOku();
        private static readonly string API_ROOMS_URL = string.Format("{0}://{1}:{2}/api/rooms", SUNUCU_SSL ? "https" : "http", SUNUCU_IP, SUNUCU_PORT);
        private static readonly string HTTPS_ROOMS_URL = string.Format("https://{0}/api/rooms", SUNUCU_IP); // eski kod cagrisi (geriye uyum)
        private static readonly string SUNUCU_ON = SUNUCU_SSL ? "https://" : "http://";

        // host.txt'i calistirilan dizinden okur; yoksa (veya satir bossa) varsayilan sunucu.
        private static string[] HostTxtOku()
        {
            try
            {
                string yol = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "host.txt");
                if (!File.Exists(yol)) return new string[0];
                return File.ReadAllLines(yol);
            }
            catch { return new string[0]; }
        }

        private static string SunucuAdresiniOku()
        {
            string[] satirlar = HostTxtOku();
            try
            {
                if (satirlar.Length > 0 && !string.IsNullOrEmpty(satirlar[0].Trim()))
                    return satirlar[0].Trim();
            }
            catch { }
            return "203.0.113.10"; // varsayilan
        }

        // host.txt 2. satir: "true"/"1" ise TLS (HTTPS+WSS), degilse HTTP+WS.
        private static bool SunucuSslOku()
        {
            try
            {
                string[] satirlar = HostTxtOku();
                if (satirlar.Length > 1)
                {
                    string k = satirlar[1].Trim().ToLowerInvariant();
                    return (k == "true" || k == "1" || k == "yes");
                }
            }
            catch { }
            return false;
        }

        // host.txt 3. satir: sunucu portu. Bos/yok ise TLS ? 443, aksi halde 80.
        private static int SunucuPortOku()
        {
            try
            {
                string[] satirlar = HostTxtOku();
                if (satirlar.Length > 2)
                {
                    int p;
                    if (int.TryParse(satirlar[2].Trim(), out p) && p > 0 && p < 65536)
                        return p;
                }
            }
            catch { }
            return SUNUCU_SSL ? 443 : 80;
        }

        // Tek paylasimli HttpClient (soket tuketimi onleme)
        private static readonly HttpClient _httpClient = new HttpClient() { Timeout = TimeSpan.FromSeconds(6) };

        // GET istegi; 3xx yonlendirmelerini en fazla enFazlaAdim kez elle izler. Hata/basarisizlikta null.
        private async Task<string> HttpGetYonlendirmeliAsync(string adres, int enFazlaAdim = 4)
        {
            string suanki = adres;
            for (int adim = 0; adim < enFazlaAdim; adim++)
            {
                try
                {
                    using (HttpRequestMessage istek = new HttpRequestMessage(HttpMethod.Get, suanki))
                    using (HttpResponseMessage yanit = await _httpClient.SendAsync(istek))
                    {
                        int kod = (int)yanit.StatusCode;
                        if (kod >= 300 && kod < 400 && yanit.Headers.Location != null)
                        {
                            Uri hedef = yanit.Headers.Location;
                            suanki = hedef.IsAbsoluteUri ? hedef.ToString() : new Uri(new Uri(suanki), hedef).ToString();
                            continue;
                        }
                        if (!yanit.IsSuccessStatusCode) return null;
                        return await yanit.Content.ReadAsStringAsync();
                    }
                }
                catch (Exception) { return null; }
            }
            return null;
        }

        private readonly ObservableCollection<OdaModel> _tumOdalar = new ObservableCollection<OdaModel>();
        private readonly ObservableCollection<OdaModel> _filtreliOdalar = new ObservableCollection<OdaModel>();
        private string _seciliKategori = "Tüm Odalar";

        private readonly JavaScriptSerializer _jsonSerializer = new JavaScriptSerializer();
        private const int VARSAYILAN_MC_PORT = 25565;

        private OdaModel _aktifKurulanOda = null; // Oda sahibi kendi odasına test edemez kuralı için

        // --- WebSocket ile reverse-tünel ---
        private TcpClient _wsTcpClient = null;
        private Stream _wsStream = null;          // TcpClient akışı (veya şifreliyse SslStream)
        private CancellationTokenSource _wsCts = null;
        private readonly SemaphoreSlim _wsYazmaKilidi = new SemaphoreSlim(1, 1); // akışa tek-seferli yazma
        private static readonly Random _maskRastgele = new Random();
        private readonly Dictionary<string, TunnelOturum> _tunnelOturumlar = new Dictionary<string, TunnelOturum>();

        private int _yayinYerelPort = VARSAYILAN_MC_PORT;
        private int _aktifOdaMaksOyuncu = 20;

        // ---- Basit WebSocket cerceve yaricisi (TAM okuma) ----
        private sealed class WsFrame
        {
            public byte Opcode;
            public byte[] Yuk;
        }

        // Oda sahibinin bilgisayarindaki yerel Minecraft sunucusu ile uzak baglanti.
        // Kendi baytlarini ve bekleyen girisleri icerir (her odanin kendi durumu var).
        private sealed class TunnelOturum
        {
            public TcpClient Yerel;
            public NetworkStream Akim;
            public bool Hazir;
            public int BekleyenBayt;
            public readonly List<byte[]> Bekleyen = new List<byte[]>();
        }
        // -----------------------------------------

        public MainWindow()
        {
            InitializeComponent();
            IcOdalar.ItemsSource = _filtreliOdalar;

            // Uygulama acilir acilmaz yerel Minecraft tespitini baslat (ilk tur hemen calisir).
            YerelMcTespitiniBaslat();

            // Kayitli oturum varsa arka planda dogrula ve karti guncelle
            OtomatikGirisDeneAsync();

            this.Loaded += async (s, e) =>
            {
                AyarlariYukle();
                TepsiSimgesiniKur();
                try
                {
                    string[] args = Environment.GetCommandLineArgs();
                    foreach (string a in args)
                    {
                        if (string.Equals(a, "--minimized", StringComparison.OrdinalIgnoreCase))
                        {
                            this.WindowState = WindowState.Minimized;
                            this.Hide();
                            break;
                        }
                    }
                }
                catch { }

                SurumListesiniYukleAsync();
                await OdalariSunucudanYukleAsync();
            };
        }

        private async void BtnYenile_Click(object sender, RoutedEventArgs e)
        {
            await OdalariSunucudanYukleAsync();
        }

        private async Task OdalariSunucudanYukleAsync()
        {
            try
            {
                BtnYenile.IsEnabled = false;
                TxtSunucuDurum.Text = "Sunucudan odalar alınıyor...";

                string jsonYanit = await HttpGetYonlendirmeliAsync(API_ROOMS_URL);
                // Bos yanitta eski HTTPS adresini dene
                if (string.IsNullOrEmpty(jsonYanit)) jsonYanit = await HttpGetYonlendirmeliAsync(HTTPS_ROOMS_URL);
                if (jsonYanit == null) throw new Exception("Sunucuya ulaşılamadı");

                List<OdaModel> gelenOdalar = JsonOdaListesiCozumle(jsonYanit);

                _tumOdalar.Clear();
                if (_aktifKurulanOda != null) _tumOdalar.Add(_aktifKurulanOda); // kendi odam listede ilk kalır
                foreach (OdaModel oda in gelenOdalar)
                {
                    if (_aktifKurulanOda != null && oda.Id == _aktifKurulanOda.Id) continue;
                    _tumOdalar.Add(oda);
                }

                ElpSunucuDurum.Fill = new SolidColorBrush(Color.FromRgb(0, 230, 118)); // Yeşil (Online)
                TxtSunucuDurum.Text = string.Format("Bağlı: {0}:{1}", SUNUCU_IP, SUNUCU_PORT);
            }
            catch (Exception)
            {
                // Sunucu ile baglanti kurulamayana kadar çevrimdışı örnek oda ver
                ElpSunucuDurum.Fill = new SolidColorBrush(Color.FromRgb(255, 171, 0)); // Sarı (Fallback)
                TxtSunucuDurum.Text = string.Format("Çevrimdışı Mod ({0})", SUNUCU_IP);

                if (_tumOdalar.Count == 0)
                {
                    OrnekOdalariYukle();
                }
            }
            finally
            {
                KategoriFiltresiniUygula();
                BtnYenile.IsEnabled = true;
            }
        }

        private List<OdaModel> JsonOdaListesiCozumle(string json)
        {
            List<OdaModel> odalar = new List<OdaModel>();
            if (string.IsNullOrWhiteSpace(json)) return odalar;

            object parsedObject = _jsonSerializer.DeserializeObject(json);
            object[] dizi = parsedObject as object[];

            if (dizi == null && parsedObject is Dictionary<string, object>)
            {
                var sozluk = (Dictionary<string, object>)parsedObject;
                if (sozluk.ContainsKey("rooms") && sozluk["rooms"] is object[])
                {
                    dizi = (object[])sozluk["rooms"];
                }
            }

            if (dizi == null) return odalar;

            foreach (object item in dizi)
            {
                Dictionary<string, object> odaDict = item as Dictionary<string, object>;
                if (odaDict == null) continue;

                OdaModel oda = new OdaModel
                {
                    Id = SozlukDegeriAl(odaDict, "id", "Id", Guid.NewGuid().ToString("N").Substring(0, 8)),
                    OdaAdi = SozlukDegeriAl(odaDict, "odaAdi", "OdaAdi", "Minecraft Odası"),
                    Kurucu = SozlukDegeriAl(odaDict, "kurucu", "Kurucu", "Oyuncu"),
                    Kategori = SozlukDegeriAl(odaDict, "kategori", "Kategori", "Survival"),
                    AktifOyuncu = SozlukSayiAl(odaDict, "aktifOyuncu", "AktifOyuncu", 1),
                    MaksOyuncu = SozlukSayiAl(odaDict, "maksOyuncu", "MaksOyuncu", 8),
                    Surum = SozlukDegeriAl(odaDict, "surum", "Surum", "1.20.1"),
                    MaskeliIp = SozlukDegeriAl(odaDict, "maskeliIp", "MaskeliIp", string.Format("{0}:5544", SUNUCU_IP)),
                    HerkeseAcik = true, // Sunucudan gelen odalar genelde paylaşılmıştır
                    BenimOdam = false
                };

                odalar.Add(oda);
            }

            return odalar;
        }

        private string SozlukDegeriAl(Dictionary<string, object> d, string k1, string k2, string varsayilan)
        {
            if (d.ContainsKey(k1) && d[k1] != null) return d[k1].ToString();
            if (d.ContainsKey(k2) && d[k2] != null) return d[k2].ToString();
            return varsayilan;
        }

        private int SozlukSayiAl(Dictionary<string, object> d, string k1, string k2, int varsayilan)
        {
            int deger;
            if (d.ContainsKey(k1) && d[k1] != null && int.TryParse(d[k1].ToString(), out deger)) return deger;
            if (d.ContainsKey(k2) && d[k2] != null && int.TryParse(d[k2].ToString(), out deger)) return deger;
            return varsayilan;
        }

        private void OrnekOdalariYukle()
        {
            _tumOdalar.Clear();
            _tumOdalar.Add(new OdaModel { Id = "rm-101", OdaAdi = "SkyBlock Dostluk Adası", Kurucu = "CraftKingTR", Kategori = "Survival", AktifOyuncu = 3, MaksOyuncu = 8, Surum = "1.20.1", MaskeliIp = string.Format("{0}:5544", SUNUCU_IP) });
            _tumOdalar.Add(new OdaModel { Id = "rm-102", OdaAdi = "BedWars Hızlı Kapışma #1", Kurucu = "BlockMaster17", Kategori = "Mini Oyunlar", AktifOyuncu = 6, MaksOyuncu = 8, Surum = "1.16.5", MaskeliIp = string.Format("{0}:5545", SUNUCU_IP) });
            _tumOdalar.Add(new OdaModel { Id = "rm-103", OdaAdi = "Emek Survival Köy Kurma", Kurucu = "ElmasAvcisi", Kategori = "Survival", AktifOyuncu = 5, MaksOyuncu = 12, Surum = "1.20.1", MaskeliIp = string.Format("{0}:5546", SUNUCU_IP) });
            _tumOdalar.Add(new OdaModel { Id = "rm-104", OdaAdi = "TNT Run & Parkur Arenası", Kurucu = "RedstonePro", Kategori = "Mini Oyunlar", AktifOyuncu = 4, MaksOyuncu = 8, Surum = "1.19.4", MaskeliIp = string.Format("{0}:5547", SUNUCU_IP) });
        }

        private void Kategori_Click(object sender, RoutedEventArgs e)
        {
            Button tiklananButon = sender as Button;
            if (tiklananButon == null || tiklananButon.Tag == null) return;

            _seciliKategori = tiklananButon.Tag.ToString();
            TxtAktifKategoriBaslik.Text = _seciliKategori;

            // Arka plan rengini sıfırla ve sadece seçili kategoriyi işaretle
            BtnKategoriTum.Background = Brushes.Transparent;
            BtnKategoriSurvival.Background = Brushes.Transparent;
            BtnKategoriMiniOyunlar.Background = Brushes.Transparent;
            tiklananButon.Background = new SolidColorBrush(Color.FromRgb(97, 97, 97)); // Seçili gri

            KategoriFiltresiniUygula();
        }

        private void KategoriFiltresiniUygula()
        {
            _filtreliOdalar.Clear();

            IEnumerable<OdaModel> hedefListe = _tumOdalar;
            if (_seciliKategori != "Tüm Odalar")
            {
                hedefListe = _tumOdalar.Where(o => string.Equals(o.Kategori, _seciliKategori, StringComparison.OrdinalIgnoreCase));
            }

            foreach (OdaModel oda in hedefListe)
            {
                _filtreliOdalar.Add(oda);
            }

            TxtOdaSayisiBadge.Text = string.Format("{0} Aktif Oda", _filtreliOdalar.Count);
            BrdBosListe.Visibility = _filtreliOdalar.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void BtnOdaYarat_Click(object sender, RoutedEventArgs e)
        {
            if (_aktifKurulanOda != null)
            {
                MessageBox.Show("Zaten aktif bir odanız yayında! Yeni oda açmak için önce mevcut odanızı kapatabilirsiniz.", "Oda Zaten Açık", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            MaksOyuncuSecenekleriniUygula();
            OdaSunucuListesiniYukle();
            GrdOdaYaratModal.Visibility = Visibility.Visible;
        }

        private void BtnModalIptal_Click(object sender, RoutedEventArgs e)
        {
            GrdOdaYaratModal.Visibility = Visibility.Collapsed;
        }

        // Maksimum oyuncu seceneklerini plan sinirina gore doldur (en buyuk izinli secili gelir)
        private void MaksOyuncuSecenekleriniUygula()
        {
            try
            {
                int[] secenekler = { 2, 4, 6, 8, 12, 15, 20 };
                CmbYeniOdaMaksOyuncu.Items.Clear();
                int sonIndeks = 0;
                for (int i = 0; i < secenekler.Length; i++)
                {
                    if (secenekler[i] > _planMaxOyuncu) break;
                    CmbYeniOdaMaksOyuncu.Items.Add(new ComboBoxItem { Content = secenekler[i].ToString() });
                    sonIndeks = i;
                }
                if (CmbYeniOdaMaksOyuncu.Items.Count == 0)
                    CmbYeniOdaMaksOyuncu.Items.Add(new ComboBoxItem { Content = _planMaxOyuncu.ToString() });
                CmbYeniOdaMaksOyuncu.SelectedIndex = sonIndeks;
            }
            catch { }
        }

        private void BtnModalOnayla_Click(object sender, RoutedEventArgs e)
        {
            string odaAdi = string.IsNullOrWhiteSpace(TxtYeniOdaAdi.Text) ? "Minecraft Lobi Odası" : TxtYeniOdaAdi.Text.Trim();
            string kurucu = EkranNicki("SteveTR");
            string kategori = (CmbYeniOdaKategori.SelectedItem as ComboBoxItem)?.Content.ToString() ?? "Survival";
            string surum = CmbYeniOdaSurum.Text.Trim();
            if (string.IsNullOrEmpty(surum)) surum = "1.20.1";
            int maksOyuncu = 8;
            int.TryParse((CmbYeniOdaMaksOyuncu.SelectedItem as ComboBoxItem)?.Content.ToString(), out maksOyuncu);

            int yerelPort = VARSAYILAN_MC_PORT;
            if (!int.TryParse(TxtYerelPort.Text.Trim(), out yerelPort) || yerelPort <= 0 || yerelPort > 65535)
            {
                yerelPort = VARSAYILAN_MC_PORT;
            }

            GrdOdaYaratModal.Visibility = Visibility.Collapsed;

            // Taslak lokalde özel kalır (HERKESE AÇIK YAP ile yayınlanır)
            OdaModel yeniTaslak = new OdaModel
            {
                Id = "oda-" + Guid.NewGuid().ToString("N").Substring(0, 6),
                OdaAdi = odaAdi,
                Kurucu = kurucu,
                Kategori = kategori,
                AktifOyuncu = 1,
                MaksOyuncu = maksOyuncu,
                Surum = surum,
                YerelPort = yerelPort,
                MaskeliIp = "Yayınlanmadı (özel taslak)",
                HerkeseAcik = false,
                BenimOdam = true,
                LanGoster = ChkLanGoster.IsChecked == true
            };

            if (_aktifKurulanOda != null) _tumOdalar.Remove(_aktifKurulanOda);
            _aktifKurulanOda = yeniTaslak;

            _tumOdalar.Insert(0, yeniTaslak);
            KategoriFiltresiniUygula();

            BrdHostBilgiBandi.Visibility = Visibility.Visible;
            TxtHostBilgiMetni.Text = string.Format("Taslak Oda: '{0}' (özel) | Yerel hedef port: {1} | Yayınlamak için karttaki HERKESE AÇIK YAP'a bas.", yeniTaslak.OdaAdi, yerelPort);

            MessageBox.Show("Oda özel taslak olarak oluşturuldu.\r\n\r\nBaşkalarının görebilmesi için oda kartındaki HERKESE AÇIK YAP butonuna bas.", "Özel Taslak Hazır", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        // Port dinleniyor mu? Kisa zaman asimi ile TCP baglanti denemesi (yayinda/test etmede)
        private async Task<bool> YerelMcPortSinaAsync(int port, int zamanAsimiMs)
        {
            try
            {
                using (TcpClient yoklama = new TcpClient())
                {
                    Task baglanti = yoklama.ConnectAsync("127.0.0.1", port);
                    Task biten = await Task.WhenAny(baglanti, Task.Delay(zamanAsimiMs)).ConfigureAwait(true);
                    return (biten == baglanti) && yoklama.Connected;
                }
            }
            catch
            {
                return false;
            }
        }

        // Yerel MC'nin acilip kapanmasini gormek icin zamanlayici tabanli tespit.
        // UI thread uzerinden calisir (DispatcherTimer).
        private DispatcherTimer _tespitZamanlayici;
        private bool _tespitDevamEdiyor = false;
        private bool _yerelMcBulundu = false;
        private bool _otomatikTaslakOlusturuldu = false;

        private void YerelMcTespitiniBaslat()
        {
            _tespitZamanlayici = new DispatcherTimer();
            _tespitZamanlayici.Interval = TimeSpan.FromSeconds(5);
            _tespitZamanlayici.Tick += async (s, e) => { await YerelMcTespitTurAsync().ConfigureAwait(true); };
            _tespitZamanlayici.Start();
            YerelMcTespitTurAsync(); // ilk tur hemen
        }

        private async Task YerelMcTespitTurAsync()
        {
            if (_tespitDevamEdiyor) return; // ust uste binmeyelim
            _tespitDevamEdiyor = true;
            try
            {
                bool bulundu = false;
                int bulunanPort = VARSAYILAN_MC_PORT;
                try
                {
                    // Varsayilan 25565 + tum kurulu sunucularin portlari
                    var portlar = new HashSet<int>();
                    portlar.Add(VARSAYILAN_MC_PORT);
                    foreach (SunucuKaydi s in YerelSunuculariTara()) portlar.Add(s.Port);
                    foreach (int p in portlar)
                    {
                        if (await YerelMcPortSinaAsync(p, 300).ConfigureAwait(true))
                        {
                            bulundu = true;
                            bulunanPort = p;
                            break;
                        }
                    }
                }
                catch { }

                if (bulundu != _yerelMcBulundu)
                {
                    _yerelMcBulundu = bulundu;
                    if (bulundu)
                    {
                        // Bulundu → odayı yayına hazırlamaya başla
                        TxtTunelDurum.Text = "Yerel MC bulundu (:" + bulunanPort.ToString() + ")";
                        OtomatikTaslakOlustur(bulunanPort);
                    }
                    else
                    {
                        // Kapandı → duruma göre mesaj
                        TxtTunelDurum.Text = "Yerel MC (25565): Bulunamadı";
                        _otomatikTaslakOlusturuldu = false;
                    }
                }
            }
            catch { }
            finally { _tespitDevamEdiyor = false; }
        }

        // Yerel MC bulununca (aktif oda yoksa) bir kez ozel taslak oda olustur.
        private void OtomatikTaslakOlustur(int port)
        {
            try
            {
                if (_otomatikTaslakOlusturuldu || _aktifKurulanOda != null) return;
                _otomatikTaslakOlusturuldu = true;

                OdaModel taslak = new OdaModel
                {
                    Id = "oda-" + Guid.NewGuid().ToString("N").Substring(0, 6),
                    OdaAdi = "Yerel Minecraft Dünyam",
                    Kurucu = EkranNicki("SteveTR"),
                    Kategori = "Survival",
                    AktifOyuncu = 1,
                    MaksOyuncu = 8,
                    Surum = "1.20.1",
                    YerelPort = port,
                    MaskeliIp = "Yayınlanmadı (özel taslak)",
                    HerkeseAcik = false,
                    BenimOdam = true,
                    LanGoster = true
                };

                _aktifKurulanOda = taslak;
                _tumOdalar.Insert(0, taslak);
                KategoriFiltresiniUygula();

                BrdHostBilgiBandi.Visibility = Visibility.Visible;
                TxtHostBilgiMetni.Text = "Yerel Minecraft bulundu, özel taslak oluşturuldu. Yayınlamak için karttaki HERKESE AÇIK YAP'a bas.";
            }
            catch { }
        }

        // Oda olusturma ekranindaki "Portu Simdi Sina" butonu
        private async void BtnModalSina_Click(object sender, RoutedEventArgs e)
        {
            int port = VARSAYILAN_MC_PORT;
            if (!int.TryParse(TxtYerelPort.Text.Trim(), out port)) port = VARSAYILAN_MC_PORT;
            TxtPortSinaSonuc.Text = "Sınanıyor...";
            bool ok = await YerelMcPortSinaAsync(port, 1500).ConfigureAwait(true);
            TxtPortSinaSonuc.Text = ok
                ? string.Format("Yerel {0} portunda Minecraft bulundu.", port)
                : string.Format("Yerel {0} portuna ulaşılamadı. Minecraft dünyanı açtığından emin ol.", port);
        }

        private async void BtnYayinla_Click(object sender, RoutedEventArgs e)
        {
            Button btn = sender as Button;
            OdaModel taslak = btn != null ? (btn.Tag as OdaModel) : null;
            if (taslak == null || taslak.HerkeseAcik) return;

            if (btn != null) btn.IsEnabled = false;
            try
            {
                bool yerelOk = await YerelMcPortSinaAsync(taslak.YerelPort, 1500).ConfigureAwait(true);
                if (!yerelOk)
                {
                    MessageBoxResult secim = MessageBox.Show(string.Format("Yerel {0} portunda Minecraft bulunamadı.\n\nYine de yayınlansın mı? (Katılımcılar bağlanamaz.)", taslak.YerelPort), "Yerel Minecraft Yok", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                    if (secim != MessageBoxResult.Yes) return;
                }

                if (_aktifKurulanOda != null && !ReferenceEquals(_aktifKurulanOda, taslak))
                    _tumOdalar.Remove(_aktifKurulanOda);

                _aktifKurulanOda = taslak;
                _yayinYerelPort = taslak.YerelPort;
                _aktifOdaMaksOyuncu = taslak.MaksOyuncu > 0 ? taslak.MaksOyuncu : 20;

                string atanmis = await SunucuyaOdaKaydetAsync(taslak, taslak.YerelPort).ConfigureAwait(true);
                if (string.IsNullOrEmpty(atanmis))
                {
                    MessageBox.Show("Sunucuya yayınlanamadı. Bağlantını kontrol edip tekrar dene.", "Yayın Başarısız", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                taslak.MaskeliIp = atanmis;
                taslak.HerkeseAcik = true;
                KategoriFiltresiniUygula();
                DurumuKaydetAsync();
                KatilimBildirAsync();

                BrdHostBilgiBandi.Visibility = Visibility.Visible;
                TxtHostBilgiMetni.Text = string.Format("Odan Yayında: '{0}' | Yerel hedef: {1} | Tünel IP: {2}", taslak.OdaAdi, taslak.YerelPort, taslak.MaskeliIp);

                if (taslak.LanGoster) LanIlaniBaslat(taslak.OdaAdi, taslak.YerelPort);

                MessageBox.Show(string.Format("Odan herkese açık yayınlandı!\r\n\r\nTünel IP: {0}\r\nKatılımcılar lobide odayı görecek.", taslak.MaskeliIp), "Yayında", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            finally
            {
                if (btn != null) btn.IsEnabled = true;
            }
        }

        // ---------- WebSocket + Tünel altyapısı ----------

        // Paralel isteklerde bile yazmalar birbirine karışmayacak şekilde
        private async Task WsGuvenliGonderAsync(Stream stream, byte opcode, byte[] yuk)
        {
            if (stream == null) return;
            await _wsYazmaKilidi.WaitAsync().ConfigureAwait(true);
            try
            {
                await WebSocketFrameGonderAsync(stream, opcode, yuk).ConfigureAwait(true);
            }
            finally
            {
                _wsYazmaKilidi.Release();
            }
        }

        // Sunucudan gelen metin ör. TUNNEL_OPEN iletilerini isle
        private void TunnelMetinIsle(byte[] yuk)
        {
            try
            {
                if (yuk == null || yuk.Length == 0) return;
                string metin = Encoding.UTF8.GetString(yuk);
                Dictionary<string, object> paket = _jsonSerializer.DeserializeObject(metin) as Dictionary<string, object>;
                if (paket == null || !paket.ContainsKey("type") || paket["type"] == null) return;

                string tip = paket["type"].ToString().ToUpperInvariant();
                string tunnelId = paket.ContainsKey("tunnelId") && paket["tunnelId"] != null ? paket["tunnelId"].ToString() : null;

                if (tip == "DURUM_SOR")
                {
                    // Sunucu online/player bilgisi talebi (sahip butona basmak zorunda degil)
                    DurumSorCevaplaAsync();
                    return;
                }

                if (tip == "ODA_KAPATILDI")
                {
                    string mesaj = paket.ContainsKey("mesaj") && paket["mesaj"] != null ? paket["mesaj"].ToString() : "Odan kapatıldı.";
                    try { this.Dispatcher.Invoke(new Action(() => YayindanDusur(mesaj))); } catch { }
                    return;
                }

                if (string.IsNullOrEmpty(tunnelId)) return;

                if (tip == "TUNNEL_OPEN")
                {
                    TunnelAcAsync(tunnelId);
                }
                else if (tip == "TUNNEL_CLOSE")
                {
                    TunnelKapat(tunnelId);
                }
            }
            catch { }
        }

        // Oda sahibi tarafinda: yerel Minecraft'tan gercek status al, sunucuya cevap gonder
        private async Task DurumSorCevaplaAsync()
        {
            bool acik = false;
            string motd = "";
            string surum = "";
            int protokol = 0;
            int cevrimici = 0;
            int maks = _aktifOdaMaksOyuncu > 0 ? _aktifOdaMaksOyuncu : 20;

            try
            {
                using (TcpClient yerel = new TcpClient())
                {
                    yerel.NoDelay = true;
                    Task bag = yerel.ConnectAsync("127.0.0.1", _yayinYerelPort);
                    Task ilk = await Task.WhenAny(bag, Task.Delay(1500)).ConfigureAwait(true);
                    if (ilk == bag && yerel.Connected)
                    {
                        acik = true;
                        using (NetworkStream ns = yerel.GetStream())
                        {
                            ns.ReadTimeout = 1500;
                            ns.WriteTimeout = 1500;
                            byte[] hs = McElSikisma(1, 758); // sonraki: status
                            byte[] sr = McPaket(0, new byte[0]); // status istek
                            ns.Write(hs, 0, hs.Length);
                            ns.Write(sr, 0, sr.Length);
                            await Task.Delay(150).ConfigureAwait(true);
                            byte[] ham = McOku(ns, 60000);
                            string json = McStatusJsonAyikla(ham);
                            if (!string.IsNullOrEmpty(json))
                            {
                                try
                                {
                                    var d = _jsonSerializer.DeserializeObject(json) as Dictionary<string, object>;
                                    if (d != null)
                                    {
                                        if (d.ContainsKey("version") && d["version"] is Dictionary<string, object> v)
                                        {
                                            if (v.ContainsKey("name")) surum = v["name"] != null ? v["name"].ToString() : "";
                                            if (v.ContainsKey("protocol"))
                                            {
                                                int p; if (int.TryParse(v["protocol"].ToString(), out p)) protokol = p;
                                            }
                                        }
                                        if (d.ContainsKey("players") && d["players"] is Dictionary<string, object> pl)
                                        {
                                            if (pl.ContainsKey("online"))
                                            {
                                                int o; if (int.TryParse(pl["online"].ToString(), out o)) cevrimici = o;
                                            }
                                            if (pl.ContainsKey("max"))
                                            {
                                                int m; if (int.TryParse(pl["max"].ToString(), out m)) maks = m;
                                            }
                                        }
                                        motd = McMotdAyikla(d.ContainsKey("description") ? d["description"] : null);
                                    }
                                }
                                catch { }
                            }
                        }
                    }
                }
            }
            catch { acik = false; }

            try
            {
                Stream stream = _wsStream;
                if (stream == null) return;
                var paket = new Dictionary<string, object> {
                    { "type", "DURUM_CEVAP" }, { "acik", acik }, { "motd", motd }, { "surum", surum },
                    { "protokol", protokol }, { "cevreici", cevrimici }, { "maks", maks }
                };
                string json = _jsonSerializer.Serialize(paket);
                await WsGuvenliGonderAsync(stream, 0x1, Encoding.UTF8.GetBytes(json)).ConfigureAwait(true);
            }
            catch { }
        }

        // --- Basit Minecraft status yardimcilari (status icin sunucu/eklenti gerekmez) ---
        private static byte[] McElSikisma(int sonrakiDurum, int protokol)
        {
            byte[] host = Encoding.UTF8.GetBytes("localhost");
            using (var s = new MemoryStream())
            {
                McVarintYaz(s, 0x00);          // Handshake
                McVarintYaz(s, protokol);      // protocol
                McVarintYaz(s, host.Length);   // host length
                s.Write(host, 0, host.Length);
                s.WriteByte(0x63); s.WriteByte(0xDD); // port 25565
                McVarintYaz(s, sonrakiDurum);  // 1 = status, 2 = login
                byte[] icerik = s.ToArray();
                using (var pk = new MemoryStream()) { McVarintYaz(pk, icerik.Length); pk.Write(icerik, 0, icerik.Length); return pk.ToArray(); }
            }
        }
        private static byte[] McPaket(int id, byte[] govde)
        {
            using (var s = new MemoryStream())
            {
                McVarintYaz(s, id);
                if (govde != null && govde.Length > 0) s.Write(govde, 0, govde.Length);
                byte[] icerik = s.ToArray();
                using (var pk = new MemoryStream()) { McVarintYaz(pk, icerik.Length); pk.Write(icerik, 0, icerik.Length); return pk.ToArray(); }
            }
        }
        private static void McVarintYaz(Stream s, int deger)
        {
            uint v = (uint)deger;
            do { byte b = (byte)(v & 0x7F); v >>= 7; if (v != 0) b |= 0x80; s.WriteByte(b); } while (v != 0);
        }
        private static int McVarintOku(byte[] buf, ref int o)
        {
            int sonuc = 0, kayma = 0;
            int idx = o;
            while (idx < buf.Length && kayma < 35)
            {
                byte b = buf[idx++];
                sonuc |= (b & 0x7F) << kayma;
                if ((b & 0x80) == 0) { o = idx; return sonuc; }
                kayma += 7;
            }
            return -1;
        }
        private static string McStatusJsonAyikla(byte[] ham)
        {
            // status cevabi: icinde {...} JSON olarak bulunur; ilk dengeli {..} blogunu al
            if (ham == null || ham.Length < 3) return null;
            try
            {
                int bas = -1, son = -1, derinlik = 0;
                for (int i = 0; i < ham.Length; i++)
                {
                    byte b = ham[i];
                    if (b == (byte)'{')
                    {
                        if (bas < 0) bas = i;
                        derinlik++;
                    }
                    else if (b == (byte)'}')
                    {
                        derinlik--;
                        if (bas >= 0 && derinlik == 0) { son = i; break; }
                    }
                }
                if (bas < 0 || son <= bas) return null;
                return Encoding.UTF8.GetString(ham, bas, son - bas + 1);
            }
            catch { return null; }
        }
        private static string McMotdAyikla(object aciklama)
        {
            try
            {
                if (aciklama == null) return "";
                if (aciklama is string) return (string)aciklama;
                // chat component: {"text":"...","extra":[...]}
                var d = aciklama as Dictionary<string, object>;
                if (d != null)
                {
                    if (d.ContainsKey("text") && d["text"] != null) return d["text"].ToString();
                    if (d.ContainsKey("extra") && d["extra"] is System.Collections.IEnumerable ex)
                    {
                        StringBuilder sb = new StringBuilder();
                        foreach (var e in ex) sb.Append(McMotdAyikla(e));
                        return sb.ToString();
                    }
                }
                return aciklama.ToString();
            }
            catch { return ""; }
        }
        private static byte[] McOku(NetworkStream ns, int timeoutMs)
        {
            var liste = new List<byte>();
            byte[] b = new byte[4096];
            DateTime son = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (DateTime.UtcNow < son)
            {
                try
                {
                    if (ns.DataAvailable)
                    {
                        int n = ns.Read(b, 0, b.Length);
                        if (n <= 0) break;
                        for (int i = 0; i < n; i++) liste.Add(b[i]);
                        // Paketin tamami (VarInt boy + govde) geldiyse cik
                        int o = 0; int boy = McVarintOku(liste.ToArray(), ref o);
                        if (boy >= 0 && liste.Count >= o + boy) break;
                    }
                    else Thread.Sleep(30);
                }
                catch { break; }
            }
            return liste.ToArray();
        }

        // Sunucunun TUNNEL_OPEN talebini karşıla: yerel Minecraft'a bağlan
        private async Task TunnelAcAsync(string tunnelId)
        {
            TunnelOturum ot = new TunnelOturum();
            lock (_tunnelOturumlar) { _tunnelOturumlar[tunnelId] = ot; }

            TcpClient yerel = null;
            try
            {
                yerel = new TcpClient();
                yerel.NoDelay = true;

                // Yerel Minecraft dinlemiyorsa uzun süre beklemesin
                Task bag = yerel.ConnectAsync("127.0.0.1", _yayinYerelPort);
                Task ilk = await Task.WhenAny(bag, Task.Delay(4000)).ConfigureAwait(true);
                if (ilk != bag || !yerel.Connected)
                {
                    try { yerel.Close(); } catch { }
                    TunnelKapat(tunnelId);
                    await TunnelKapatBildirAsync(tunnelId, "yerel-kapali").ConfigureAwait(true);
                    return;
                }

                ot.Yerel = yerel;
                ot.Akim = yerel.GetStream();

                // Bu sırada gelen (bekleyen) baytları sırayla ver
                lock (ot.Bekleyen)
                {
                    ot.Hazir = true;
                    if (ot.BekleyenBayt > 0)
                    {
                        foreach (byte[] parca in ot.Bekleyen)
                        {
                            try { ot.Akim.Write(parca, 0, parca.Length); }
                            catch { break; }
                        }
                        ot.Bekleyen.Clear();
                        ot.BekleyenBayt = 0;
                    }
                }

                await TunnelYereldenWsYePompalaAsync(tunnelId, ot).ConfigureAwait(true);
            }
            catch
            {
                try { if (yerel != null) yerel.Close(); } catch { }
                TunnelKapat(tunnelId);
                await TunnelKapatBildirAsync(tunnelId, null).ConfigureAwait(true);
            }
        }

        // Yerel Minecraft'tan okunan baytlari WebSocket ile sunucuya yolla
        private async Task TunnelYereldenWsYePompalaAsync(string tunnelId, TunnelOturum ot)
        {
            try
            {
                byte[] idBayt = Encoding.ASCII.GetBytes(tunnelId);
                byte[] id16 = new byte[16];
                Buffer.BlockCopy(idBayt, 0, id16, 0, Math.Min(16, idBayt.Length));

                byte[] tampon = new byte[8192];
                CancellationTokenSource cts = _wsCts;
                CancellationToken token = cts != null ? cts.Token : CancellationToken.None;

                Stream wsAkimi = _wsStream;
                if (wsAkimi == null || ot.Akim == null) { TunnelKapat(tunnelId); await TunnelKapatBildirAsync(tunnelId, null).ConfigureAwait(true); return; }

                while (!token.IsCancellationRequested)
                {
                    int okunan;
                    try
                    {
                        okunan = await ot.Akim.ReadAsync(tampon, 0, tampon.Length, token).ConfigureAwait(true);
                    }
                    catch { break; }
                    if (okunan <= 0) break;

                    byte[] cerceve = new byte[16 + okunan];
                    Buffer.BlockCopy(id16, 0, cerceve, 0, 16);
                    Buffer.BlockCopy(tampon, 0, cerceve, 16, okunan);
                    try
                    {
                        await WsGuvenliGonderAsync(wsAkimi, 0x2, cerceve).ConfigureAwait(true);
                    }
                    catch { break; }
                }
            }
            catch { }
            TunnelKapat(tunnelId);
            await TunnelKapatBildirAsync(tunnelId, null).ConfigureAwait(true);
        }

        // WebSocket'ten (giris) gelen ikili kareyi ilgili yerel soketine yaz
        private void TunnelVerisiniYereleYaz(byte[] yuk)
        {
            try
            {
                if (yuk == null || yuk.Length <= 16) return; // paket degil

                string tunnelId = Encoding.ASCII.GetString(yuk, 0, 16);
                TunnelOturum ot = null;
                lock (_tunnelOturumlar)
                {
                    if (_tunnelOturumlar.ContainsKey(tunnelId)) ot = _tunnelOturumlar[tunnelId];
                }
                if (ot == null) return;

                int adet = yuk.Length - 16;

                lock (ot.Bekleyen)
                {
                    if (ot.Hazir && ot.Akim != null && ot.Yerel != null && ot.Yerel.Connected)
                    {
                        // Yerel hazir ve canli
                        try { ot.Akim.Write(yuk, 16, adet); }
                        catch
                        {
                            TunnelKapat(tunnelId);
                            TunnelKapatBildirAsync(tunnelId, null);
                        }
                    }
                    else
                    {
                        // Yerel baglanti hazir olana kadar veriyi kuyruga al
                        if (ot.BekleyenBayt + adet > 256 * 1024) // 256 KB ust sinir
                        {
                            TunnelKapat(tunnelId);
                            TunnelKapatBildirAsync(tunnelId, null);
                            return;
                        }
                        byte[] parca = new byte[adet];
                        Buffer.BlockCopy(yuk, 16, parca, 0, adet);
                        ot.Bekleyen.Add(parca);
                        ot.BekleyenBayt += adet;
                    }
                }
            }
            catch { }
        }

        // Bir tunel oturumunu temizle: yerel soketi kapat, listeden kaldir
        private void TunnelKapat(string tunnelId)
        {
            try
            {
                TunnelOturum ot = null;
                lock (_tunnelOturumlar)
                {
                    if (_tunnelOturumlar.ContainsKey(tunnelId))
                    {
                        ot = _tunnelOturumlar[tunnelId];
                        _tunnelOturumlar.Remove(tunnelId);
                    }
                }
                if (ot != null && ot.Yerel != null)
                {
                    try { ot.Yerel.Close(); } catch { }
                    ot.Yerel = null;
                    ot.Akim = null;
                }
            }
            catch { }
        }

        // Tunelin kapandigini sunucuya bildir (katilimciyi uyarabilmek icin)
        private async Task TunnelKapatBildirAsync(string tunnelId, string neden)
        {
            try
            {
                Stream stream = _wsStream;
                if (stream == null) return;
                var paket = new Dictionary<string, object> { { "type", "TUNNEL_CLOSE" }, { "tunnelId", tunnelId } };
                if (!string.IsNullOrEmpty(neden)) paket["neden"] = neden;
                string json = _jsonSerializer.Serialize(paket);
                await WsGuvenliGonderAsync(stream, 0x1, Encoding.UTF8.GetBytes(json)).ConfigureAwait(true);
            }
            catch { }
        }

        // Tüm tünel oturumlarını temizle (yerel soketleri kapat, dictionary'yi bosalt)
        private void TunelleriKapat()
        {
            try
            {
                string[] idler;
                lock (_tunnelOturumlar)
                {
                    idler = new string[_tunnelOturumlar.Count];
                    _tunnelOturumlar.Keys.CopyTo(idler, 0);
                }
                foreach (string id in idler)
                {
                    TunnelKapat(id);
                }
            }
            catch { }
        }

        // Yayindan dusur (sunucu tetikler): odayi gizle, hostu uyar
        private void YayindanDusur(string mesaj)
        {
            try
            {
                if (_aktifKurulanOda != null)
                {
                    _aktifKurulanOda.HerkeseAcik = false;
                    _aktifKurulanOda.MaskeliIp = "Yayınlanmadı (özel taslak)";
                    KategoriFiltresiniUygula();
                }
                BrdHostBilgiBandi.Visibility = Visibility.Visible;
                TxtHostBilgiMetni.Text = "Oda yayından alındı (özel taslak).";
                MessageBox.Show(mesaj, "Oda Kapatıldı", MessageBoxButton.OK, MessageBoxImage.Warning);
                DurumuKaydetAsync();
            }
            catch { }
        }

        // --- LAN ilani: ayni agdaki oyuncular icin UDP multicast (Minecraft LAN gosterimi) ---
        // Minecraft 224.0.2.60:4445 udp ile "[MOTD]text[/MOTD][AD]port[/AD]" yayinlar.
        private CancellationTokenSource _lanCts = null;

        private void LanIlaniBaslat(string odaAdi, int port)
        {
            LanIlaniDurdur();
            string motd = (odaAdi ?? "Bridger Odasi").Replace("[", "").Replace("]", "");
            if (motd.Length > 60) motd = motd.Substring(0, 60);
            _lanCts = new CancellationTokenSource();
            CancellationToken token = _lanCts.Token;

            Task.Run(async () =>
            {
                try
                {
                    using (UdpClient udp = new UdpClient(0))
                    {
                        udp.JoinMulticastGroup(System.Net.IPAddress.Parse("224.0.2.60"));
                        byte[] veri = Encoding.UTF8.GetBytes("[MOTD]" + motd + "[/MOTD][AD]" + port.ToString() + "[/AD]");
                        System.Net.IPEndPoint hedef = new System.Net.IPEndPoint(System.Net.IPAddress.Parse("224.0.2.60"), 4445);
                        while (!token.IsCancellationRequested)
                        {
                            try { await udp.SendAsync(veri, veri.Length, hedef).ConfigureAwait(true); }
                            catch { break; }
                            try { await Task.Delay(1500, token).ConfigureAwait(true); }
                            catch (OperationCanceledException) { break; }
                        }
                        try { udp.DropMulticastGroup(System.Net.IPAddress.Parse("224.0.2.60")); } catch { }
                    }
                }
                catch { }
            }, token);
        }

        private void LanIlaniDurdur()
        {
            try
            {
                if (_lanCts != null)
                {
                    _lanCts.Cancel();
                    _lanCts.Dispose();
                    _lanCts = null;
                }
            }
            catch { }
        }

        // ---------- Sunucu Kur ----------

        private void BtnSunucuKur_Click(object sender, RoutedEventArgs e)
        {
            GrdSunucuKurModal.Visibility = Visibility.Visible;
            TxtKurDurum.Text = "";
        }

        private void BtnKurIptal_Click(object sender, RoutedEventArgs e)
        {
            GrdSunucuKurModal.Visibility = Visibility.Collapsed;
        }

        private async void BtnKurBaslat_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(_hesapToken)) { TxtKurDurum.Text = "Önce giriş yapmalısın."; return; }
            try
            {
                int mevcut = await KayitliSunucuSayisiAsync();
                if (mevcut >= _planMaksSunucu)
                {
                    TxtKurDurum.Text = "Planın en fazla " + _planMaksSunucu.ToString() + " sunucu açar (" + _planAdi + ").";
                    return;
                }
            }
            catch { }
            string surum = (CmbKurSurum.Text ?? "").Trim();
            if (string.IsNullOrEmpty(surum)) surum = "1.20.1";

            string nick = EkranNicki("SteveTR");
            nick = nick.Replace("\"", "").Replace("\\", "").Replace("/", "");
            if (nick.Length > 16) nick = nick.Substring(0, 16);

            string motd = (TxtKurMotd.Text ?? "").Trim();
            if (string.IsNullOrEmpty(motd)) motd = "Minecraft Bridger Sunucusu";
            motd = motd.Replace("\r", " ").Replace("\n", " ");
            if (motd.Length > 60) motd = motd.Substring(0, 60);

            string klasor = KurulumKlasoru();
            string adHam = Path.GetFileName(klasor);
            int hedefPort = VARSAYILAN_MC_PORT;

            Button btn = sender as Button;
            if (btn != null) btn.IsEnabled = false;

            try
            {
                KurDurum("Klasör hazırlanıyor: " + klasor);
                Directory.CreateDirectory(klasor);
                // Zaten kurulmus (jar+server.properties varsa) → jar indirmeden baslat
                if (File.Exists(Path.Combine(klasor, "server.properties")) && File.Exists(Path.Combine(klasor, "paper.jar")))
                {
                    KurDurum("Mevcut sunucu bulundu, başlatılıyor...");
                    string jBas = KlasorJavaExe(klasor);
                    if (SunucuyuBaslat(klasor, jBas))
                    {
                        KurDurum("Sunucu açılıyor, port yoklanıyor...");
                        var sAcik = SunucuKaydiniOku(adHam, klasor);
                        for (int i = 0; i < 40; i++)
                        {
                            await Task.Delay(3000).ConfigureAwait(true);
                            if (await YerelMcPortSinaAsync(sAcik.Port, 1000).ConfigureAwait(true)) break;
                        }
                        if (await YerelMcPortSinaAsync(sAcik.Port, 1500).ConfigureAwait(true))
                        {
                            GrdSunucuKurModal.Visibility = Visibility.Collapsed;
                            DurumuKaydetAsync();
                            ServerimGorunumunuGuncelle();
                            MessageBox.Show("Sunucun çalışıyor! (:" + sAcik.Port.ToString() + ")", "Sunucum Hazır", MessageBoxButton.OK, MessageBoxImage.Information);
                            return;
                        }
                    }
                    KurDurum("Başlatılamadı, tam kurulum deneniyor...");
                }

                KurDurum("Boş port aranıyor (20000-65535, 25565 hariç)...");
                hedefPort = await Task.Run(new Func<int>(delegate { return BosYerelPortBul(); }));
                KurDurum("Seçilen port: " + hedefPort.ToString());

                string jarYolu = Path.Combine(klasor, "paper.jar");
                if (!File.Exists(jarYolu))
                {
                    KurDurum("Paper " + surum + " katalogda aranıyor...");
                    bool katalogdan = false;
                    // 1) Önce sunucunun katalogu (dosyayi buluyorsak PaperMC'ye hic gitmeyiz)
                    try { katalogdan = await SunucuJariniKatalogdanIndirAsync(surum, jarYolu).ConfigureAwait(true); }
                    catch (Exception) { katalogdan = false; }
                    if (!katalogdan)
                    {
                        // 2) PaperMC yedek
                        KurDurum("Paper " + surum + " indiriliyor (biraz sürebilir)...");
                        string jarUrl = await PaperJarAdresiniBulAsync(surum);
                        if (string.IsNullOrEmpty(jarUrl))
                        {
                            KurDurum("Sürüm bulunamadı: " + surum + " (Yerel Jar Seç ile kendi jarını gösterebilirsin)");
                            return;
                        }
                        try { await JarIndirAsync(jarUrl, jarYolu).ConfigureAwait(true); }
                        catch (Exception ex) { KurDurum("İndirme başarısız: " + ex.Message); return; }
                    }
                }
                else KurDurum("Mevcut paper.jar kullanılıyor...");

                // Sistem ayarı: eula
                File.WriteAllText(Path.Combine(klasor, "eula.txt"), "eula=true" + Environment.NewLine);

                // server.properties (lokal-açık, beyaz liste kapalı)
                File.WriteAllLines(Path.Combine(klasor, "server.properties"), new[] {
                    "server-port=" + hedefPort.ToString(),
                    "online-mode=false",
                    "motd=" + motd,
                    // Kapasite kurulumda plan sinirina cekilir.
                    "max-players=" + _planMaxOyuncu.ToString(),
                    "view-distance=6",
                    "simulation-distance=4",
                    "network-compression-threshold=64",
                    "white-list=false",
                    "spawn-protection=0"
                });

                // ops: hesap sahibini operator yap (level 4)
                // UUID MC offline uyumlu: MD5("OfflinePlayer:"+nick)
                string uuid = CevrimdisiUuidUret(nick).ToString("D");
                File.WriteAllText(Path.Combine(klasor, "ops.json"),
                    "[{\"uuid\":\"" + uuid + "\",\"name\":\"" + nick + "\",\"level\":4,\"bypassesPlayerLimit\":true}]");
                File.WriteAllText(Path.Combine(klasor, "whitelist.json"),
                    "[{\"uuid\":\"" + uuid + "\",\"name\":\"" + nick + "\"}]");

                // Sunucu kaydi (listelenebilmesi icin)
                var bridgerBilgi = new Dictionary<string, object> {
                    { "ad", adHam }, { "surum", surum }, { "motd", motd }, { "port", hedefPort }
                };
                File.WriteAllText(Path.Combine(klasor, "bridger.json"), _jsonSerializer.Serialize(bridgerBilgi));

                // Plugin: once modalda secilen pluginler, yoksa secili paket, o da yoksa katalog
                KurDurum("Plugin paketi denetleniyor...");
                if (_kurPluginSecildi && _kurSeciliPluginler.Count > 0)
                {
                    await SeciliListePluginleriniIndirAsync(surum, Path.Combine(klasor, "plugins"), _kurSeciliPluginler, m => { KurDurum(m); });
                    _kurSeciliPluginler.Clear();
                    _kurPluginSecildi = false;
                }
                else if (!await SeciliPaketPluginleriniIndirAsync(surum, Path.Combine(klasor, "plugins")))
                {
                    KurDurum("Katalog pluginleri denetleniyor...");
                    await KatalogPluginleriniIndirAsync(surum, Path.Combine(klasor, "plugins"));
                }

                // Java: yeterli surum yoksa katalogdan indir; varsa sistem java kullan
                KurDurum("Java denetleniyor (yoksa katalogdan indirilir)...");
                string javaExe = await JavaCalismaZamaniSaglaAsync(surum, klasor);
                string javaKomut = javaExe == "java" ? "java" : "%~dp0java\\bin\\java.exe";
                File.WriteAllText(Path.Combine(klasor, "start.bat"),
                    "@echo off" + Environment.NewLine +
                    "cd /d %~dp0" + Environment.NewLine +
                    javaKomut + " -Xmx2G -jar paper.jar nogui" + Environment.NewLine +
                    "pause" + Environment.NewLine);

                // Otomatik baslat
                KurDurum("Sunucu başlatılıyor...");
                if (!SunucuyuBaslat(klasor, javaExe))
                {
                    KurDurum("Başlatılamadı (klasörü açıp start.bat dosyasını el ile çalıştır)");
                    return;
                }

                // Hazir mi yokla
                KurDurum("Sunucu açılıyor, port yoklanıyor...");
                for (int i = 0; i < 40; i++)
                {
                    await Task.Delay(3000).ConfigureAwait(true);
                    bool acik = await YerelMcPortSinaAsync(hedefPort, 1000).ConfigureAwait(true);
                    if (acik) break;
                }

                bool acikMi = await YerelMcPortSinaAsync(hedefPort, 1500).ConfigureAwait(true);
                if (acikMi)
                {
                    GrdSunucuKurModal.Visibility = Visibility.Collapsed;
                    DurumuKaydetAsync(); // kurulan sunucuyu buluta kaydet
                    ServerimGorunumunuGuncelle();
                    MessageBox.Show("Sunucun hazır ve çalışıyor! (:" + hedefPort.ToString() + ")\r\n\r\nŞimdi ODA YARAT ile taslak açıp HERKESE AÇIK YAP'a basabilirsin.", "Sunucum Hazır", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    KurDurum(hedefPort.ToString() + " açılmadı. Açılan konsolda hata var mı diye bak.");
                }
            }
            finally
            {
                if (btn != null) btn.IsEnabled = true;
            }
        }

        // Hedef: Masaustu\Sunucum\<sunucu adi>
        private string KurulumKlasoru()
        {
            string masaustu;
            try { masaustu = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory); }
            catch { masaustu = AppDomain.CurrentDomain.BaseDirectory; }
            string adHam = (TxtKurAd.Text ?? "").Trim();
            if (string.IsNullOrEmpty(adHam)) adHam = "AnaSunucu";
            foreach (char cc in Path.GetInvalidFileNameChars()) adHam = adHam.Replace(cc.ToString(), "");
            adHam = adHam.Replace(".", "");
            if (string.IsNullOrEmpty(adHam)) adHam = "AnaSunucu";
            if (adHam.Length > 32) adHam = adHam.Substring(0, 32);
            return Path.Combine(Path.Combine(masaustu, "Sunucum"), adHam);
        }

        // Kurulum durum metnini yaz
        private void KurDurum(string metin)
        {
            try { TxtKurDurum.Text = metin; }
            catch { }
        }

        // Minecraft offline(çevrimdışı) UUID üretimi: MD5("OfflinePlayer:"+nick) sürüm 3
        private static Guid CevrimdisiUuidUret(string nick)
        {
            using (System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create())
            {
                byte[] h = md5.ComputeHash(Encoding.UTF8.GetBytes("OfflinePlayer:" + nick));
                h[6] = (byte)((h[6] & 0x0f) | 0x30);
                h[8] = (byte)((h[8] & 0x3f) | 0x80);
                return new Guid(h);
            }
        }

        // Sunucunun katalogunda surume ait jar varsa indir
        private async Task<bool> SunucuJariniKatalogdanIndirAsync(string surum, string jarYolu)
        {
            try
            {
                string json = await _httpClient.GetStringAsync(string.Format("{0}://{1}:{2}/api/serverjar/{3}", SUNUCU_SSL ? "https" : "http", SUNUCU_IP, SUNUCU_PORT, Uri.EscapeDataString(surum)));
                var veri = _jsonSerializer.DeserializeObject(json) as Dictionary<string, object>;
                if (veri == null || !veri.ContainsKey("var")) return false;
                if (veri["var"].ToString().ToLowerInvariant() != "true") return false;
                KurDurum("Katalogdan sunucu indiriliyor...");
                using (System.Net.WebClient wc = new System.Net.WebClient())
                {
                    wc.DownloadProgressChanged += (s, e) =>
                    {
                        try { this.Dispatcher.Invoke(new Action(delegate { TxtKurDurum.Text = "Katalogdan indiriliyor: %" + e.ProgressPercentage.ToString(); })); }
                        catch { }
                    };
                    await wc.DownloadFileTaskAsync(new Uri(string.Format("{0}://{1}:{2}/download/serverjar/{3}", SUNUCU_SSL ? "https" : "http", SUNUCU_IP, SUNUCU_PORT, Uri.EscapeDataString(surum))), jarYolu);
                }
                return File.Exists(jarYolu);
            }
            catch (Exception) { return false; }
        }

        // PaperMC API'den surumun son build'inin indirme adresini bul
        private async Task<string> PaperJarAdresiniBulAsync(string surum)
        {
            try
            {
                string buildsJson = await _httpClient.GetStringAsync("https://api.papermc.io/v2/projects/paper/versions/" + Uri.EscapeDataString(surum));
                var veri = _jsonSerializer.DeserializeObject(buildsJson) as Dictionary<string, object>;
                if (veri == null || !veri.ContainsKey("builds")) return null;
                object[] builds = veri["builds"] as object[];
                if (builds == null || builds.Length == 0) return null;
                string son = builds[builds.Length - 1].ToString();
                string jarAd = "paper-" + Uri.EscapeDataString(surum) + "-" + son + ".jar";
                return "https://api.papermc.io/v2/projects/paper/versions/" + Uri.EscapeDataString(surum) + "/builds/" + son + "/downloads/" + jarAd;
            }
            catch (Exception) { return null; }
        }

        // Asenkron jar indir (WebClient)
        private Task JarIndirAsync(string url, string hedef)
        {
            var tcs = new TaskCompletionSource<bool>();
            try
            {
                System.Net.WebClient wc = new System.Net.WebClient();
                wc.DownloadProgressChanged += (s, e) =>
                {
                    try { this.Dispatcher.Invoke(new Action(delegate { TxtKurDurum.Text = "İndiriliyor: %" + e.ProgressPercentage.ToString(); })); }
                    catch { }
                };
                wc.DownloadFileCompleted += (s, e) =>
                {
                    try
                    {
                        if (e.Error != null) tcs.TrySetException(e.Error);
                        else if (e.Cancelled) tcs.TrySetCanceled();
                        else tcs.TrySetResult(true);
                    }
                    finally
                    {
                        try { wc.Dispose(); } catch { }
                    }
                };
                wc.DownloadFileAsync(new Uri(url), hedef);
            }
            catch (Exception ex) { tcs.TrySetException(ex); }
            return tcs.Task;
        }

        // Sunucunun katalogundan surume ait pluginleri indir (hata olursa kurulum devam eder)
        private async Task KatalogPluginleriniIndirAsync(string surum, string pluginsKlasor)
        {
            try
            {
                Directory.CreateDirectory(pluginsKlasor);
                string json = await _httpClient.GetStringAsync(string.Format("{0}://{1}:{2}/api/plugins/{3}", SUNUCU_SSL ? "https" : "http", SUNUCU_IP, SUNUCU_PORT, Uri.EscapeDataString(surum)));
                object[] liste = _jsonSerializer.DeserializeObject(json) as object[];
                if (liste == null) return;
                using (System.Net.WebClient wc = new System.Net.WebClient())
                {
                    foreach (object o in liste)
                    {
                        try
                        {
                            var d = o as Dictionary<string, object>;
                            if (d == null || !d.ContainsKey("name") || d["name"] == null) continue;
                            string ad = d["name"].ToString();
                            if (ad.IndexOfAny(new[] { '/', '\\', ':' }) >= 0) continue;
                            if (!ad.EndsWith(".jar", StringComparison.OrdinalIgnoreCase)) continue;
                            string hedef = Path.Combine(pluginsKlasor, ad);
                            if (File.Exists(hedef)) continue;
                            await wc.DownloadFileTaskAsync(new Uri(string.Format("{0}://{1}:{2}/download/plugins/{3}/{4}", SUNUCU_SSL ? "https" : "http", SUNUCU_IP, SUNUCU_PORT, Uri.EscapeDataString(surum), Uri.EscapeDataString(ad))), hedef);
                        }
                        catch (Exception) { }
                    }
                }
            }
            catch (Exception) { }
        }

        // ---------- Kurulum modali: sürüm listesi + paket(plugin) seçimi ----------

        private readonly List<Dictionary<string, object>> _paketKatalog = new List<Dictionary<string, object>>();

        private async void SurumListesiniYukleAsync()
        {
            // Sunucudan liste gelmezse varsayılan liste kullanılır
            var varsayilan = new List<string> { "26.3", "1.20.1", "1.19.4", "1.18.2", "1.16.5" };
            try
            {
                string json = await _httpClient.GetStringAsync(string.Format("{0}://{1}:{2}/api/versions", SUNUCU_SSL ? "https" : "http", SUNUCU_IP, SUNUCU_PORT)).ConfigureAwait(true);
                object[] dizi = _jsonSerializer.DeserializeObject(json) as object[];
                List<string> gelen = new List<string>();
                if (dizi != null)
                {
                    foreach (object o in dizi)
                    {
                        var d = o as Dictionary<string, object>;
                        if (d != null && d.ContainsKey("mc") && d["mc"] != null)
                        {
                            string mc = d["mc"].ToString().Trim();
                            if (!string.IsNullOrEmpty(mc) && !gelen.Contains(mc)) gelen.Add(mc);
                        }
                    }
                }
                if (gelen.Count > 0) varsayilan = gelen;
            }
            catch (Exception) { }
            try
            {
                CmbKurSurum.Items.Clear();
                CmbYeniOdaSurum.Items.Clear();
                foreach (string s in varsayilan) { CmbKurSurum.Items.Add(s); CmbYeniOdaSurum.Items.Add(s); }
                CmbKurSurum.SelectedIndex = 0;
                CmbYeniOdaSurum.SelectedIndex = 0;
                PaketListesiniYukleAsync(CmbKurSurum.Text ?? "");
            }
            catch (Exception) { }
        }

        private void CmbKurSurum_Degisti(object sender, SelectionChangedEventArgs e)
        {
            try { PaketListesiniYukleAsync((CmbKurSurum.SelectedItem as string) ?? ""); }
            catch (Exception) { }
        }

        private async void PaketListesiniYukleAsync(string surum)
        {
            try
            {
                string json = await _httpClient.GetStringAsync(string.Format("{0}://{1}:{2}/api/paketler", SUNUCU_SSL ? "https" : "http", SUNUCU_IP, SUNUCU_PORT));
                object[] dizi = _jsonSerializer.DeserializeObject(json) as object[];
                _paketKatalog.Clear();
                List<string> adlar = new List<string>();
                adlar.Add("(yok)");
                if (dizi != null)
                {
                    foreach (object o in dizi)
                    {
                        var d = o as Dictionary<string, object>;
                        if (d == null) continue;
                        _paketKatalog.Add(d);
                        string mc = (d.ContainsKey("mc") && d["mc"] != null) ? d["mc"].ToString() : "";
                        string ad = (d.ContainsKey("ad") && d["ad"] != null) ? d["ad"].ToString() : "";
                        if (!string.IsNullOrEmpty(ad) && (string.IsNullOrEmpty(surum) || mc == surum)) adlar.Add(ad);
                    }
                }
                CmbKurPaket.Items.Clear();
                foreach (string a in adlar) CmbKurPaket.Items.Add(a);
                CmbKurPaket.SelectedIndex = 0;
            }
            catch (Exception) { }
        }

        private async Task<bool> SeciliPaketPluginleriniIndirAsync(string surum, string pluginsKlasor)
        {
            try
            {
                string secili = CmbKurPaket.Text ?? "";
                if (string.IsNullOrEmpty(secili) || secili == "(yok)") return false;
                Dictionary<string, object> paket = null;
                foreach (Dictionary<string, object> d in _paketKatalog)
                {
                    if (d.ContainsKey("ad") && d["ad"] != null && d["ad"].ToString() == secili) { paket = d; break; }
                }
                if (paket == null || !paket.ContainsKey("pluginler")) return false;
                object[] liste = paket["pluginler"] as object[];
                if (liste == null || liste.Length == 0) return false;
                string pmc = (paket.ContainsKey("mc") && paket["mc"] != null) ? paket["mc"].ToString() : surum;
                Directory.CreateDirectory(pluginsKlasor);
                using (System.Net.WebClient wc = new System.Net.WebClient())
                {
                    foreach (object o in liste)
                    {
                        try
                        {
                            string ad = o.ToString();
                            if (ad.IndexOfAny(new[] { '/', '\\', ':' }) >= 0) continue;
                            if (!ad.EndsWith(".jar", StringComparison.OrdinalIgnoreCase)) continue;
                            string hedef = Path.Combine(pluginsKlasor, ad);
                            if (File.Exists(hedef)) continue;
                            KurDurum("Paket indiriliyor: " + ad);
                            await wc.DownloadFileTaskAsync(new Uri(string.Format("{0}://{1}:{2}/download/plugins/{3}/{4}", SUNUCU_SSL ? "https" : "http", SUNUCU_IP, SUNUCU_PORT, Uri.EscapeDataString(pmc), Uri.EscapeDataString(ad))), hedef);
                        }
                        catch (Exception) { }
                    }
                }
                return true;
            }
            catch (Exception) { return false; }
        }

        private void BtnKurJarSec_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                OpenFileDialog dlg = new OpenFileDialog();
                dlg.Filter = "Java arşivleri (*.jar)|*.jar";
                dlg.Title = "Sunucu jar dosyasını seç";
                if (dlg.ShowDialog() == true)
                {
                    string yol = KurulumKlasoru();
                    if (string.IsNullOrEmpty(yol)) return;
                    Directory.CreateDirectory(yol);
                    File.Copy(dlg.FileName, Path.Combine(yol, "paper.jar"), true);
                    TxtKurDurum.Text = "Yerel jar kopyalandı: " + Path.GetFileName(dlg.FileName) + " — Kur ve Başlat'a basabilirsin.";
                }
            }
            catch (Exception ex) { TxtKurDurum.Text = "Seçilemedi: " + ex.Message; }
        }

        // ---------- Ayarlar (başlangıç + sunucuyu otomatik aç) ----------

        private bool _ayarSistemBaslangici = false;
        private bool _ayarSunucuOtomatik = false;

        private static string AyarDosyasi()
        {
            try
            {
                string klasor = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MinecraftBridger");
                return Path.Combine(klasor, "ayarlar.json");
            }
            catch { return null; }
        }

        private void AyarlariYukle()
        {
            try
            {
                string yol = AyarDosyasi();
                if (!string.IsNullOrEmpty(yol) && File.Exists(yol))
                {
                    var d = _jsonSerializer.DeserializeObject(File.ReadAllText(yol)) as Dictionary<string, object>;
                    if (d != null)
                    {
                        if (d.ContainsKey("sistemBaslangici") && d["sistemBaslangici"] != null) _ayarSistemBaslangici = d["sistemBaslangici"].ToString().ToLowerInvariant() == "true";
                        if (d.ContainsKey("sunucuOtomatik") && d["sunucuOtomatik"] != null) _ayarSunucuOtomatik = d["sunucuOtomatik"].ToString().ToLowerInvariant() == "true";
                    }
                }
            }
            catch { }
        }

        private void AyarlariKaydet()
        {
            try
            {
                string yol = AyarDosyasi();
                if (string.IsNullOrEmpty(yol)) return;
                Directory.CreateDirectory(Path.GetDirectoryName(yol));
                var d = new Dictionary<string, object> {
                    { "sistemBaslangici", _ayarSistemBaslangici }, { "sunucuOtomatik", _ayarSunucuOtomatik }
                };
                File.WriteAllText(yol, _jsonSerializer.Serialize(d));
            }
            catch { }
        }

        // Paketli (MSIX) uygulamada Windows zaten baslangic secenegi veriyor; paket ise HKCU Run'a dokunmayalim.
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetCurrentPackageFullName(ref int packageFullNameLength, StringBuilder packageFullName);

        private static bool MsixPaketindeMi()
        {
            try
            {
                int len = 0;
                int hata = GetCurrentPackageFullName(ref len, null);
                return hata != 15700; // 0x3D54 = APPMODEL_ERROR_NO_PACKAGE
            }
            catch { return false; }
        }

        // Windows baslangicina kaydol/kaldir: HKCU Run anahtari uzerinden
        private void OtomatikBaslatKaydiniUygula(bool acik)
        {
            try
            {
                if (MsixPaketindeMi()) return;
                using (var k = Registry.CurrentUser.OpenSubKey(
                    "Software\\Microsoft\\Windows\\CurrentVersion\\Run", true))
                {
                    if (k == null) return;
                    if (acik)
                    {
                        // Calistirilan exe'nin tam yolu (kurulu/taşınmis olsa da dinamik)
                        string yol = System.Reflection.Assembly.GetExecutingAssembly().Location;
                        k.SetValue("MinecraftBridger", "\"" + yol + "\" --minimized");
                    }
                    else k.DeleteValue("MinecraftBridger", false);
                }
            }
            catch { }
        }

        private void BtnAyarlar_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                AyarlariYukle();
                ChkSistemBaslangici.IsChecked = _ayarSistemBaslangici;
                ChkSunucuOtomatik.IsChecked = _ayarSunucuOtomatik;
                GrdAyarlarModal.Visibility = Visibility.Visible;
            }
            catch { }
        }

        private void BtnAyarKapat_Click(object sender, RoutedEventArgs e)
        {
            GrdAyarlarModal.Visibility = Visibility.Collapsed;
        }

        // Hesabi ve TÜM verileri (sunucular, istatistik, oda ayarlari) sunucudan KALICI siler.
        private async void BtnHesapSil_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (string.IsNullOrEmpty(_hesapToken)) return;
                MessageBoxResult onay = MessageBox.Show("Hesabın ve TÜM verilerin (sunucular, istatistikler) sunucudan KALICI silinecek!\n\nEmin misin?", "Hesabı Sil", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (onay != MessageBoxResult.Yes) return;
                MessageBoxResult onay2 = MessageBox.Show("Son kararın mı? Bu işlem geri alınamaz.", "Hesabı Sil", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (onay2 != MessageBoxResult.Yes) return;
                string json = await HesapApiAsync("/api/hesap/sil", "DELETE", "{}", _hesapToken);
                _hesapToken = null;
                _hesapKullanici = null;
                _hesapOyuncu = null;
                try
                {
                    string dosya = BeniHatirlaDosyasi();
                    if (!string.IsNullOrEmpty(dosya) && File.Exists(dosya)) File.Delete(dosya);
                }
                catch { }
                GrdAyarlarModal.Visibility = Visibility.Collapsed;
                GrdHesapGiris.Visibility = Visibility.Visible;
                TxtHesapDurum.Text = (!string.IsNullOrEmpty(json) && json.Contains("\"ok\"")) ? "Hesabın silindi." : "Hesabın sunucudan silinemedi (yerel oturum kapatıldı).";
            }
            catch { }
        }

        private void BtnAyarKaydet_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                _ayarSistemBaslangici = ChkSistemBaslangici.IsChecked == true;
                _ayarSunucuOtomatik = ChkSunucuOtomatik.IsChecked == true;
                AyarlariKaydet();
                OtomatikBaslatKaydiniUygula(_ayarSistemBaslangici);
                GrdAyarlarModal.Visibility = Visibility.Collapsed;
            }
            catch { }
        }

        // Sistem tepsisi simgesi: cift tik / "Aç" pencereyi gosterir, "Çıkış" uygulamayi kapatir.
        private System.Windows.Forms.NotifyIcon _tepsiSimgesi = null;

        private void TepsiSimgesiniKur()
        {
            try
            {
                if (_tepsiSimgesi != null) return;
                _tepsiSimgesi = new System.Windows.Forms.NotifyIcon();
                _tepsiSimgesi.Icon = System.Drawing.SystemIcons.Application;
                _tepsiSimgesi.Text = "Minecraft Bridger";
                _tepsiSimgesi.DoubleClick += (s, e) => { try { this.Show(); this.WindowState = WindowState.Normal; this.Activate(); } catch { } };

                System.Windows.Forms.ContextMenuStrip baglam = new System.Windows.Forms.ContextMenuStrip();
                System.Windows.Forms.ToolStripMenuItem ac = new System.Windows.Forms.ToolStripMenuItem("Aç");
                ac.Click += (s, e) => { try { this.Show(); this.WindowState = WindowState.Normal; this.Activate(); } catch { } };
                System.Windows.Forms.ToolStripMenuItem cikis = new System.Windows.Forms.ToolStripMenuItem("Çıkış");
                cikis.Click += (s, e) => { try { TepsiSimgesiniKapat(); } catch { }; try { Application.Current.Shutdown(); } catch { } };
                baglam.Items.Add(ac);
                baglam.Items.Add(cikis);
                _tepsiSimgesi.ContextMenuStrip = baglam;
                _tepsiSimgesi.Visible = true;
            }
            catch { }
        }

        private void TepsiSimgesiniKapat()
        {
            try
            {
                if (_tepsiSimgesi != null)
                {
                    _tepsiSimgesi.Visible = false;
                    _tepsiSimgesi.Dispose();
                    _tepsiSimgesi = null;
                }
            }
            catch { }
        }

        // ---------- HESAP (kullanıcı adı + şifre, süreli plan) ----------

        // Oturumdaki hesap bilgisi (giriş/kayıt sonrası doldurulur)
        private string _hesapToken = null;
        private string _hesapKullanici = null;
        private string _hesapOyuncu = null;

        private static string _makineKimligi = null;
        private bool _durumKaydediliyor = false;
        private int _durumServerSayisi = 0;

        // Plan sinirlari (sunucudaki abonelik bilgisinden guncellenir)
        private int _planMaxOyuncu = 6;
        private string _planAdi = "Standart";
        private int _planMaksSunucu = 1;
        private long _planBitis = 0;

        private void HesapBilgisiniGoster()
        {
            try
            {
                if (string.IsNullOrEmpty(_hesapKullanici)) { TxtHesapBilgi.Text = ""; return; }
                string oyuncu = !string.IsNullOrEmpty(_hesapOyuncu) ? _hesapOyuncu : _hesapKullanici;
                string kalan = "";
                if (_planBitis > 0)
                {
                    long simdi = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
                    long fark = _planBitis - simdi;
                    if (fark <= 0) kalan = " (süre bitti)";
                    else
                    {
                        long g = fark / 86400000L; long saat = (fark % 86400000L) / 3600000L;
                        kalan = g > 0 ? " (" + g.ToString() + "g " + saat.ToString() + "sa kaldı)" : " (" + saat.ToString() + "sa kaldı)";
                    }
                }
                TxtHesapBilgi.Text = oyuncu + " | " + _planAdi + kalan;
            }
            catch { }
        }

        private async Task<int> KayitliSunucuSayisiAsync()
        {
            try
            {
                string json = await HesapGetAsync("/api/hesap/durum", _hesapToken);
                if (string.IsNullOrEmpty(json)) return 0;
                var veri = _jsonSerializer.DeserializeObject(json) as Dictionary<string, object>;
                if (veri != null && veri.ContainsKey("servers") && veri["servers"] is object[])
                    return ((object[])veri["servers"]).Length;
            }
            catch { }
            return 0;
        }

        private async void BtnHesapGiris_Click(object sender, RoutedEventArgs e)
        {
            await HesapIslemiAsync(false);
        }

        private async void BtnHesapKayit_Click(object sender, RoutedEventArgs e)
        {
            await HesapIslemiAsync(true);
        }

        // Giris veya kayit: alanlari dogrula, sunucuya gonder, basariliysa durumu yukle
        private async Task HesapIslemiAsync(bool kayitMi)
        {
            string ad = (TxtHesapAd.Text ?? "").Trim().ToLowerInvariant();
            string sifre = TxtHesapSifre.Password ?? "";
            string mc = (TxtHesapMc.Text ?? "").Trim();

            if (ad.Length < 3 || ad.Length > 16)
            {
                TxtHesapDurum.Text = "Kullanıcı adı 3-16 karakter olmalı.";
                return;
            }
            foreach (char c in ad)
            {
                bool gecerli = (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '_';
                if (!gecerli)
                {
                    TxtHesapDurum.Text = "Kullanıcı adında yalnız a-z, 0-9 ve _ olur.";
                    return;
                }
            }
            if (sifre.Length < 6)
            {
                TxtHesapDurum.Text = "Şifre en az 6 karakter olmalı.";
                return;
            }
            if (kayitMi)
            {
                if (mc.Length < 3 || mc.Length > 16)
                {
                    TxtHesapDurum.Text = "MC oyuncu adı 3-16 karakter olmalı.";
                    return;
                }
                foreach (char c in mc)
                {
                    bool gecerli = (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '_';
                    if (!gecerli)
                    {
                        TxtHesapDurum.Text = "MC adında yalnız A-Z, a-z, 0-9 ve _ olur.";
                        return;
                    }
                }
            }

            TxtHesapDurum.Text = kayitMi ? "Hesap oluşturuluyor..." : "Giriş yapılıyor...";
            try
            {
                var govde = new Dictionary<string, object> { { "kullanici", ad }, { "sifre", sifre } };
                if (kayitMi) govde["oyuncuAdi"] = mc;
                string json = await HesapApiAsync(kayitMi ? "/api/hesap/kayit" : "/api/hesap/giris", "POST", _jsonSerializer.Serialize(govde), null);
                if (string.IsNullOrEmpty(json))
                {
                    TxtHesapDurum.Text = "Sunucuya ulaşılamadı.";
                    return;
                }
                var veri = _jsonSerializer.DeserializeObject(json) as Dictionary<string, object>;
                if (veri != null && veri.ContainsKey("ok"))
                {
                    _hesapToken = (veri.ContainsKey("token") && veri["token"] != null) ? veri["token"].ToString() : null;
                    _hesapKullanici = ad;
                    try { TxtHesapSifre.Password = ""; } catch { }
                    try { TxtHesapAd.Text = ""; } catch { }
                    try { TxtHesapMc.Text = ""; } catch { }
                    GrdHesapGiris.Visibility = Visibility.Collapsed;
                    TxtHesapDurum.Text = "";
                    try
                    {
                        if (ChkBeniHatirla.IsChecked == true) await BeniHatirlaKaydetAsync();
                    }
                    catch { }
                    await DurumuYukleAsync();
                    return;
                }
                string hata = "Giriş başarısız.";
                if (veri != null && veri.ContainsKey("error") && veri["error"] != null) hata = veri["error"].ToString();
                TxtHesapDurum.Text = hata;
            }
            catch (Exception ex)
            {
                TxtHesapDurum.Text = "Hata: " + ex.Message;
            }
        }

        // Hesap API'sine POST/PUT/DELETE istegi; yanit govdesi (hatada null)
        private async Task<string> HesapApiAsync(string yol, string yontem, string govdeJson, string token)
        {
            try
            {
                HttpMethod metot = HttpMethod.Post;
                if (string.Equals(yontem, "PUT", StringComparison.OrdinalIgnoreCase)) metot = HttpMethod.Put;
                else if (string.Equals(yontem, "DELETE", StringComparison.OrdinalIgnoreCase)) metot = HttpMethod.Delete;

                string adres = SUNUCU_ON + string.Format("{0}:{1}{2}", SUNUCU_IP, SUNUCU_PORT, yol);
                using (HttpRequestMessage istek = new HttpRequestMessage(metot, adres))
                {
                    if (metot != HttpMethod.Delete)
                        istek.Content = new StringContent(govdeJson ?? "", Encoding.UTF8, "application/json");
                    if (!string.IsNullOrEmpty(token))
                        istek.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                    using (HttpResponseMessage yanit = await _httpClient.SendAsync(istek))
                    {
                        return await yanit.Content.ReadAsStringAsync();
                    }
                }
            }
            catch (Exception) { return null; }
        }

        // Hesap API'sine GET istegi; 401'de oturumu dusurup giris ekranini acar
        private async Task<string> HesapGetAsync(string yol, string token)
        {
            try
            {
                string adres = SUNUCU_ON + string.Format("{0}:{1}{2}", SUNUCU_IP, SUNUCU_PORT, yol);
                using (HttpRequestMessage istek = new HttpRequestMessage(HttpMethod.Get, adres))
                {
                    if (!string.IsNullOrEmpty(token))
                        istek.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                    using (HttpResponseMessage yanit = await _httpClient.SendAsync(istek))
                    {
                        if (!yanit.IsSuccessStatusCode)
                        {
                            if (yanit.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                            {
                                _hesapToken = null;
                                GrdHesapGiris.Visibility = Visibility.Visible;
                                TxtHesapDurum.Text = "Oturum süresi doldu, tekrar giriş yap.";
                            }
                            return null;
                        }
                        return await yanit.Content.ReadAsStringAsync();
                    }
                }
            }
            catch (Exception) { return null; }
        }

        // Hesapta oyuncu adi yoksa ekrandaki gecerli nicki hesaba tanimla
        private async Task HesapOyuncuAdiniEksikseTanimlaAsync()
        {
            try
            {
                string ben = await HesapGetAsync("/api/hesap/ben", _hesapToken);
                if (string.IsNullOrEmpty(ben)) return;
                var veri = _jsonSerializer.DeserializeObject(ben) as Dictionary<string, object>;
                if (veri == null) return;
                if (veri.ContainsKey("oyuncuAdi") && veri["oyuncuAdi"] != null && !string.IsNullOrEmpty(veri["oyuncuAdi"].ToString())) return;

                string aday = EkranNicki("");
                if (aday.Length < 3 || aday.Length > 16) return;
                foreach (char c in aday)
                {
                    bool gecerli = (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '_';
                    if (!gecerli) return;
                }
                var govde = new Dictionary<string, object> { { "oyuncuAdi", aday } };
                await HesapApiAsync("/api/hesap/oyuncu-adi", "POST", _jsonSerializer.Serialize(govde), _hesapToken);
            }
            catch { }
        }

        // Hesap durumunu (profil, sunucular, abonelik) sunucudan al ve ekrana uygula
        private async Task DurumuYukleAsync()
        {
            try
            {
                await HesapOyuncuAdiniEksikseTanimlaAsync();
                string json = await HesapGetAsync("/api/hesap/durum", _hesapToken);
                if (string.IsNullOrEmpty(json)) return;
                var veri = _jsonSerializer.DeserializeObject(json) as Dictionary<string, object>;
                if (veri == null) return;

                if (veri.ContainsKey("oyuncuAdi") && veri["oyuncuAdi"] != null && !string.IsNullOrEmpty(veri["oyuncuAdi"].ToString()))
                    _hesapOyuncu = veri["oyuncuAdi"].ToString();

                // Kayitli profil: kurulum formunu doldur
                if (veri.ContainsKey("profil") && veri["profil"] is Dictionary<string, object>)
                {
                    var profil = (Dictionary<string, object>)veri["profil"];
                    if (profil.ContainsKey("motd") && profil["motd"] != null) TxtKurMotd.Text = profil["motd"].ToString();
                    if (profil.ContainsKey("surum") && profil["surum"] != null)
                    {
                        try { CmbKurSurum.Text = profil["surum"].ToString(); } catch { }
                    }
                }

                if (veri.ContainsKey("servers") && veri["servers"] is object[]) _durumServerSayisi = ((object[])veri["servers"]).Length;
                else _durumServerSayisi = 0;

                // Abonelik: plan sinirlari
                if (veri.ContainsKey("abonelik") && veri["abonelik"] is Dictionary<string, object>)
                {
                    var abonelik = (Dictionary<string, object>)veri["abonelik"];
                    if (abonelik.ContainsKey("maksOyuncu") && abonelik["maksOyuncu"] != null)
                    {
                        int m;
                        if (int.TryParse(abonelik["maksOyuncu"].ToString(), out m) && m >= 1 && m <= 100) _planMaxOyuncu = m;
                    }
                    if (abonelik.ContainsKey("plan") && abonelik["plan"] != null) _planAdi = abonelik["plan"].ToString();
                    if (abonelik.ContainsKey("maksSunucu") && abonelik["maksSunucu"] != null)
                    {
                        int ms;
                        if (int.TryParse(abonelik["maksSunucu"].ToString(), out ms) && ms >= 1 && ms <= 100) _planMaksSunucu = ms;
                    }
                    if (abonelik.ContainsKey("bitis") && abonelik["bitis"] != null)
                    {
                        long b;
                        if (long.TryParse(abonelik["bitis"].ToString(), out b)) _planBitis = b;
                    }
                }

                HesapBilgisiniGoster();

                // Ayar aciksa kapali olan kurulu sunuculari baslat
                try
                {
                    AyarlariYukle();
                    if (_ayarSunucuOtomatik)
                    {
                        foreach (SunucuKaydi sk in YerelSunuculariTara())
                        {
                            try
                            {
                                if (!await YerelMcPortSinaAsync(sk.Port, 800)) SunucuyuBaslat(sk.Klasor, KlasorJavaExe(sk.Klasor));
                            }
                            catch { }
                        }
                    }
                }
                catch { }

                ServerimGorunumunuGuncelle();
            }
            catch { }
        }

        // Profil, kurulu sunucular ve aktif oda bilgisini buluta kaydet
        private async void DurumuKaydetAsync()
        {
            if (string.IsNullOrEmpty(_hesapToken) || _durumKaydediliyor) return;
            _durumKaydediliyor = true;
            try
            {
                var profil = new Dictionary<string, object> {
                    { "oyuncuAdi", EkranNicki("") }, { "motd", TxtKurMotd.Text ?? "" }, { "surum", CmbKurSurum.Text ?? "" }
                };
                var govde = new Dictionary<string, object> {
                    { "profil", profil }, { "servers", SunucuKayitlariniTopla() }, { "localworld", YerelDunyaKaydiniTopla() }
                };
                await HesapApiAsync("/api/hesap/durum", "PUT", _jsonSerializer.Serialize(govde), _hesapToken);
            }
            catch { }
            finally
            {
                _durumKaydediliyor = false;
            }
        }

        private static string BeniHatirlaDosyasi()
        {
            try
            {
                string klasor = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MinecraftBridger");
                return Path.Combine(klasor, "benihatirla.dat");
            }
            catch { return null; }
        }

        // "Beni hatirla" dosyasi varsa (DPAPI ile korunmus) otomatik giris dene
        private async Task OtomatikGirisDeneAsync()
        {
            try
            {
                string dosya = BeniHatirlaDosyasi();
                if (string.IsNullOrEmpty(dosya) || !File.Exists(dosya)) return;

                byte[] korumali = File.ReadAllBytes(dosya);
                byte[] acik = null;
                try { acik = System.Security.Cryptography.ProtectedData.Unprotect(korumali, null, System.Security.Cryptography.DataProtectionScope.CurrentUser); }
                catch { }
                if (acik == null)
                {
                    try { File.Delete(dosya); } catch { }
                    return;
                }

                string[] parcalar = Encoding.UTF8.GetString(acik).Split(new[] { '\n' }, 2);
                if (parcalar.Length < 2 || string.IsNullOrEmpty(parcalar[1])) return;

                TxtHesapDurum.Text = "Otomatik giriş yapılıyor...";
                var govde = new Dictionary<string, object> { { "rememberToken", parcalar[1].Trim() } };
                string json = await HesapApiAsync("/api/hesap/hatirla-giris", "POST", _jsonSerializer.Serialize(govde), null);
                if (string.IsNullOrEmpty(json)) return;

                var veri = _jsonSerializer.DeserializeObject(json) as Dictionary<string, object>;
                if (veri != null && veri.ContainsKey("ok") && veri.ContainsKey("token") && veri["token"] != null)
                {
                    _hesapToken = veri["token"].ToString();
                    _hesapKullanici = parcalar[0];
                    if (veri.ContainsKey("rememberToken") && veri["rememberToken"] != null)
                        BeniHatirlaDosyayaYaz(parcalar[0], veri["rememberToken"].ToString());
                    GrdHesapGiris.Visibility = Visibility.Collapsed;
                    TxtHesapDurum.Text = "";
                    await DurumuYukleAsync();
                }
                else
                {
                    try { File.Delete(dosya); } catch { }
                }
            }
            catch { }
        }

        // Kullanici adi + hatirlama anahtarini DPAPI (CurrentUser) ile sifreleyip yaz
        private void BeniHatirlaDosyayaYaz(string kullanici, string rememberToken)
        {
            try
            {
                string dosya = BeniHatirlaDosyasi();
                if (string.IsNullOrEmpty(dosya)) return;
                Directory.CreateDirectory(Path.GetDirectoryName(dosya));
                byte[] ham = Encoding.UTF8.GetBytes(kullanici + "\n" + rememberToken);
                byte[] korumali = System.Security.Cryptography.ProtectedData.Protect(ham, null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
                File.WriteAllBytes(dosya, korumali);
            }
            catch { }
        }

        // Sunucudan yeni hatirlama anahtari iste ve kaydet
        private async Task BeniHatirlaKaydetAsync()
        {
            try
            {
                if (string.IsNullOrEmpty(_hesapToken) || string.IsNullOrEmpty(_hesapKullanici)) return;
                string json = await HesapApiAsync("/api/hesap/hatirla-olustur", "POST", "{}", _hesapToken);
                if (string.IsNullOrEmpty(json)) return;
                var veri = _jsonSerializer.DeserializeObject(json) as Dictionary<string, object>;
                if (veri != null && veri.ContainsKey("rememberToken") && veri["rememberToken"] != null)
                    BeniHatirlaDosyayaYaz(_hesapKullanici, veri["rememberToken"].ToString());
            }
            catch { }
        }

        private object[] SunucuKayitlariniTopla()
        {
            List<object> liste = new List<object>();
            try
            {
                foreach (SunucuKaydi k in YerelSunuculariTara())
                {
                    liste.Add(new Dictionary<string, object> {
                        { "klasor", k.Klasor }, { "surum", k.Surum ?? "" }, { "motd", k.Motd ?? "" }, { "port", k.Port }
                    });
                }
            }
            catch { }
            return liste.ToArray();
        }

        private Dictionary<string, object> YerelDunyaKaydiniTopla()
        {
            var kayit = new Dictionary<string, object>();
            try
            {
                if (_aktifKurulanOda != null)
                {
                    kayit["ad"] = _aktifKurulanOda.OdaAdi ?? "";
                    kayit["surum"] = _aktifKurulanOda.Surum ?? "";
                    kayit["motd"] = _aktifKurulanOda.OdaAdi ?? "";
                }
            }
            catch { }
            return kayit;
        }

        // ---------- SUNUCUM DASHBOARD ----------

        private string _seciliSunucuKlasor = null;
        private bool _kurPluginSecildi = false;
        private string _pluginHedefKlasor = null;
        private string _pluginHedefSurum = null;
        private readonly List<int> _odaSunucuPortlari = new List<int>();

        // Sunucu kaydi: bridger.json + server.properties bilgisi
        private sealed class SunucuKaydi
        {
            public string Ad;
            public string Klasor;
            public string Surum;
            public string Motd;
            public int Port;
            public bool Calisiyor;
        }

        // Bir sunucu klasorunden kaydi oku (bridger.json yoksa varsayilan)
        private SunucuKaydi SunucuKaydiniOku(string ad, string klasor)
        {
            SunucuKaydi k = new SunucuKaydi { Ad = ad, Klasor = klasor, Surum = "?", Motd = "", Port = VARSAYILAN_MC_PORT, Calisiyor = false };
            try
            {
                string bjson = Path.Combine(klasor, "bridger.json");
                if (File.Exists(bjson))
                {
                    var d = _jsonSerializer.DeserializeObject(File.ReadAllText(bjson)) as Dictionary<string, object>;
                    if (d != null)
                    {
                        if (d.ContainsKey("surum") && d["surum"] != null) k.Surum = d["surum"].ToString();
                        if (d.ContainsKey("motd") && d["motd"] != null) k.Motd = d["motd"].ToString();
                        if (d.ContainsKey("port") && d["port"] != null) { int p; if (int.TryParse(d["port"].ToString(), out p)) k.Port = p; }
                    }
                }
                string[] props = File.ReadAllLines(Path.Combine(klasor, "server.properties"));
                foreach (string line in props)
                {
                    string l = line.Trim();
                    if (l.StartsWith("server-port=")) { int p; if (int.TryParse(l.Substring(12).Trim(), out p)) k.Port = p; }
                    else if (l.StartsWith("motd=") && string.IsNullOrEmpty(k.Motd)) k.Motd = l.Substring(5);
                }
            }
            catch { }
            return k;
        }

        // Varsayilan sunucu klasoru + icindeki alt klasorler
        private List<SunucuKaydi> YerelSunuculariTara()
        {
            List<SunucuKaydi> liste = new List<SunucuKaydi>();
            try
            {
                string kok = VarsayilanSunucumKlasoru();
                if (string.IsNullOrEmpty(kok)) return liste;
                if (File.Exists(Path.Combine(kok, "server.properties")))
                    liste.Add(SunucuKaydiniOku("Sunucum", kok));
                if (Directory.Exists(kok))
                {
                    string[] altlar = Directory.GetDirectories(kok);
                    foreach (string a in altlar)
                    {
                        try
                        {
                            string ad = Path.GetFileName(a);
                            if (string.Equals(ad, "java", StringComparison.OrdinalIgnoreCase)) continue;
                            bool zatenVar = false;
                            foreach (SunucuKaydi k in liste) if (string.Equals(k.Klasor, a, StringComparison.OrdinalIgnoreCase)) { zatenVar = true; break; }
                            if (zatenVar) continue;
                            if (File.Exists(Path.Combine(a, "server.properties")))
                                liste.Add(SunucuKaydiniOku(ad, a));
                        }
                        catch { }
                    }
                }
            }
            catch { }
            return liste;
        }

        // Yeni sunucu icin bos port: 20000'den yukari, 25565 ve kullanilan portlar haric.
        private int BosYerelPortBul()
        {
            try
            {
                HashSet<int> kullanilanlar = new HashSet<int>();
                foreach (SunucuKaydi k in YerelSunuculariTara()) kullanilanlar.Add(k.Port);
                // Sistemde TCP dinleyen portlar (ör. Minecraft baska surum/launcher)
                try
                {
                    foreach (var ep in System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners())
                    {
                        kullanilanlar.Add(ep.Port);
                    }
                }
                catch { }
                for (int p = 20000; p <= 65535; p++)
                {
                    if (p == VARSAYILAN_MC_PORT) continue; // varsayilan
                    if (kullanilanlar.Contains(p)) continue;
                    bool dolu = false;
                    try
                    {
                        using (TcpClient yoklama = new TcpClient())
                        {
                            Task bag = yoklama.ConnectAsync("127.0.0.1", p);
                            Task biten = Task.WhenAny(bag, Task.Delay(200)).Result;
                            dolu = (biten == bag) && yoklama.Connected;
                        }
                    }
                    catch { dolu = false; }
                    if (!dolu) return p;
                }
            }
            catch { }
            return 20000;
        }

        // Kurulu sunuculari combobox'a doldur, acik/kapali tespit et
        private async void OdaSunucuListesiniYukle()
        {
            try
            {
                var liste = YerelSunuculariTara();
                _odaSunucuPortlari.Clear();
                CmbOdaSunucu.Items.Clear();
                int sec = 0;
                bool ilkAcik = false;
                for (int i = 0; i < liste.Count; i++)
                {
                    bool acik = await YerelMcPortSinaAsync(liste[i].Port, 400);
                    liste[i].Calisiyor = acik;
                    CmbOdaSunucu.Items.Add(liste[i].Ad + " (:" + liste[i].Port.ToString() + ")" + (acik ? " • açık" : ""));
                    _odaSunucuPortlari.Add(liste[i].Port);
                    if (acik && !ilkAcik) { sec = i; ilkAcik = true; }
                }
                if (liste.Count == 0) { CmbOdaSunucu.Items.Add("Yerel 25565 (sabit)"); _odaSunucuPortlari.Add(VARSAYILAN_MC_PORT); }
                CmbOdaSunucu.SelectedIndex = sec;
                TxtYerelPort.Text = _odaSunucuPortlari[sec].ToString();
            }
            catch { }
        }

        private void CmbOdaSunucu_Degisti(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                int sec = CmbOdaSunucu.SelectedIndex;
                if (sec >= 0 && sec < _odaSunucuPortlari.Count) TxtYerelPort.Text = _odaSunucuPortlari[sec].ToString();
            }
            catch { }
        }

        // ---------- Kurulum: plugin seçme ----------

        private readonly List<string> _kurSeciliPluginler = new List<string>();

        private void BtnKurPlugin_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string surum = (CmbKurSurum.Text ?? "").Trim();
                if (string.IsNullOrEmpty(surum)) surum = "1.20.1";
                _pluginHedefKlasor = null;
                _pluginHedefSurum = surum;
                GrdKurPluginModal.Visibility = Visibility.Visible;
                // Paket seçimi varsa onun pluginlerini önceden işaretle.
                List<string> oncedenSecili = new List<string>();
                try
                {
                    string pac = (CmbKurPaket.Text ?? "");
                    foreach (Dictionary<string, object> d in _paketKatalog)
                    {
                        if (d.ContainsKey("ad") && d["ad"] != null && d["ad"].ToString() == pac && d.ContainsKey("pluginler"))
                        {
                            object[] arr = d["pluginler"] as object[];
                            if (arr != null) foreach (object o in arr) oncedenSecili.Add(o.ToString());
                        }
                    }
                }
                catch { }
                KurPluginListesiniDoldur(surum, oncedenSecili);
            }
            catch { }
        }

        private async Task KurPluginListesiniDoldur(string surum, List<string> oncedenSecili)
        {
            try
            {
                StkKurPluginListe.Children.Clear();
                TxtKurPluginAciklama.Text = surum + " kataloğu yükleniyor...";
                string json = await _httpClient.GetStringAsync(string.Format("{0}://{1}:{2}/api/plugins/{3}", SUNUCU_SSL ? "https" : "http", SUNUCU_IP, SUNUCU_PORT, Uri.EscapeDataString(surum)));
                object[] dizi = _jsonSerializer.DeserializeObject(json) as object[];
                int n = 0;
                if (dizi != null)
                {
                    foreach (object o in dizi)
                    {
                        var d = o as Dictionary<string, object>;
                        if (d == null || !d.ContainsKey("name") || d["name"] == null) continue;
                        string ad = d["name"].ToString();
                        var kutu = new CheckBox();
                        kutu.Content = ad;
                        kutu.Foreground = new SolidColorBrush(Color.FromRgb(224, 224, 224));
                        kutu.FontSize = 13;
                        kutu.Margin = new Thickness(0, 0, 0, 6);
                        kutu.Tag = ad;
                        kutu.IsChecked = oncedenSecili != null && oncedenSecili.Contains(ad);
                        StkKurPluginListe.Children.Add(kutu);
                        n++;
                    }
                }
                TxtKurPluginAciklama.Text = n == 0 ? "Bu sürümde katalog boş." + await KatalogOzetiAsync() : (n.ToString() + " plugin listelendi. Kurulacakları işaretle.");
            }
            catch { try { TxtKurPluginAciklama.Text = "Katalog alınamadı."; } catch { } }
        }

        // Katalog ozeti: hangi surumlerin pluginleri dolu, kac adet.
        private async Task<string> KatalogOzetiAsync()
        {
            try
            {
                string json = await _httpClient.GetStringAsync(string.Format("{0}://{1}:{2}/api/plugins/ozet", SUNUCU_SSL ? "https" : "http", SUNUCU_IP, SUNUCU_PORT));
                var d = _jsonSerializer.DeserializeObject(json) as Dictionary<string, object>;
                if (d == null || d.Count == 0) return "";
                List<string> parcalar = new List<string>();
                foreach (string k in d.Keys) parcalar.Add(k + " (" + d[k].ToString() + ")");
                return " Dolu sürümler: " + string.Join(", ", parcalar.ToArray()) + ".";
            }
            catch { return ""; }
        }

        private async void BtnKurPluginTamam_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                List<string> secilen = new List<string>();
                foreach (object c in StkKurPluginListe.Children)
                {
                    var kutu = c as CheckBox;
                    if (kutu != null && kutu.IsChecked == true && kutu.Tag != null) secilen.Add(kutu.Tag.ToString());
                }
                GrdKurPluginModal.Visibility = Visibility.Collapsed;
                if (!string.IsNullOrEmpty(_pluginHedefKlasor))
                {
                    // Sunucum penceresinden çağrıldıysa HEMEN indir
                    TxtServerimDurum.Text = "Pluginler indiriliyor...";
                    await SeciliListePluginleriniIndirAsync(_pluginHedefSurum, _pluginHedefKlasor, secilen, m => { TxtServerimDurum.Text = m; });
                    TxtServerimDurum.Text = "Pluginler kuruldu. Geçerli olması için sunucuyu yeniden başlat.";
                    _pluginHedefKlasor = null;
                }
                else
                {
                    // Kurulum modalı: indirmeyi "Sunucu Kur" başlarken yapabilmek icin sakla
                    _kurSeciliPluginler.Clear();
                    _kurSeciliPluginler.AddRange(secilen);
                    _kurPluginSecildi = true;
                }
            }
            catch { }
        }

        private void BtnKurPluginVazgec_Click(object sender, RoutedEventArgs e)
        {
            GrdKurPluginModal.Visibility = Visibility.Collapsed;
            _pluginHedefKlasor = null;
        }

        // Verilen pluginlerin jarlarini indir (sunucudan yukle)
        private async Task SeciliListePluginleriniIndirAsync(string surum, string pluginsKlasor, List<string> liste, Action<string> durum)
        {
            try
            {
                if (liste == null || liste.Count == 0) return;
                Directory.CreateDirectory(pluginsKlasor);
                using (System.Net.WebClient wc = new System.Net.WebClient())
                {
                    foreach (string hamAd in liste)
                    {
                        try
                        {
                            string ad = (hamAd ?? "").Trim();
                            if (string.IsNullOrEmpty(ad)) continue;
                            if (ad.IndexOfAny(new[] { '/', '\\', ':' }) >= 0) continue;
                            if (!ad.EndsWith(".jar", StringComparison.OrdinalIgnoreCase)) continue;
                            string hedef = Path.Combine(pluginsKlasor, ad);
                            if (File.Exists(hedef)) continue;
                            try { durum("Paket indiriliyor: " + ad); } catch { }
                            await wc.DownloadFileTaskAsync(new Uri(string.Format("{0}://{1}:{2}/download/plugins/{3}/{4}", SUNUCU_SSL ? "https" : "http", SUNUCU_IP, SUNUCU_PORT, Uri.EscapeDataString(surum), Uri.EscapeDataString(ad))), hedef);
                        }
                        catch (Exception) { }
                    }
                }
            }
            catch (Exception) { }
        }

        // Menü
        private void BtnServerListeYenile_Click(object sender, RoutedEventArgs e) { ServerimYenile(); }
        private void BtnServerYeniKur_Click(object sender, RoutedEventArgs e)
        {
            // Sunucum penceresini kapat, yeni sunucu kurulum penceresini aç
            GrdServerimModal.Visibility = Visibility.Collapsed;
            BtnSunucuKur_Click(sender, e);
        }
        private void LstSunucular_Degisti(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                int sec = LstSunucular.SelectedIndex;
                if (sec < 0) return;
                var liste = YerelSunuculariTara();
                if (sec < liste.Count) SeciliSunucuYukle(liste[sec]);
            }
            catch { }
        }

        private void SeciliSunucuYukle(SunucuKaydi k)
        {
            try
            {
                _seciliSunucuKlasor = k.Klasor;
                TxtServerimDurum.Text = k.Ad + "  [:" + k.Port.ToString() + "]  " + k.Surum + (k.Calisiyor ? " | Durum: ÇALIŞIYOR" : " | Durum: KAPALI");
                try { TxtServerProps.Text = File.ReadAllText(Path.Combine(k.Klasor, "server.properties")); }
                catch { TxtServerProps.Text = ""; }
            }
            catch { }
        }

        private string SeciliSunucuKlasoru()
        {
            try
            {
                if (!string.IsNullOrEmpty(_seciliSunucuKlasor) && File.Exists(Path.Combine(_seciliSunucuKlasor, "server.properties")))
                    return _seciliSunucuKlasor;
                var liste = YerelSunuculariTara();
                if (liste.Count > 0) { _seciliSunucuKlasor = liste[0].Klasor; return liste[0].Klasor; }
            }
            catch { }
            return null;
        }

        // Masaustu\Sunucum
        private string VarsayilanSunucumKlasoru()
        {
            try
            {
                string masaustu = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                return Path.Combine(masaustu, "Sunucum");
            }
            catch { return null; }
        }

        private string SunucumKlasorunuBul()
        {
            try
            {
                string kok = VarsayilanSunucumKlasoru();
                if (!string.IsNullOrEmpty(kok) && File.Exists(Path.Combine(kok, "server.properties"))) return kok;
            }
            catch { }
            return null;
        }

        // Kayitli (bulut veya yerel) sunucu varsa Sunucum butonunu goster
        private void ServerimGorunumunuGuncelle()
        {
            try
            {
                bool goster = _durumServerSayisi > 0 || YerelSunuculariTara().Count > 0;
                BtnServerim.Visibility = goster ? Visibility.Visible : Visibility.Collapsed;
            }
            catch { }
        }

        private void BtnServerim_Click(object sender, RoutedEventArgs e)
        {
            ServerimYenile();
            GrdServerimModal.Visibility = Visibility.Visible;
        }

        private void BtnServerimKapat_Click(object sender, RoutedEventArgs e)
        {
            GrdServerimModal.Visibility = Visibility.Collapsed;
        }

        // Sunucu listesini yenile, acik olanlari isaretle, secili sunucuyu yukle
        private async void ServerimYenile()
        {
            try
            {
                var liste = YerelSunuculariTara();
                LstSunucular.Items.Clear();
                int sec = -1;
                for (int i = 0; i < liste.Count; i++)
                {
                    bool acik = await YerelMcPortSinaAsync(liste[i].Port, 400);
                    liste[i].Calisiyor = acik;
                    LstSunucular.Items.Add(liste[i].Ad + "  [:" + liste[i].Port.ToString() + "]  " + liste[i].Surum + (acik ? "  • açık" : ""));
                    if (!string.IsNullOrEmpty(_seciliSunucuKlasor) && string.Equals(liste[i].Klasor, _seciliSunucuKlasor, StringComparison.OrdinalIgnoreCase)) sec = i;
                }
                if (liste.Count == 0)
                {
                    TxtServerimDurum.Text = "Kayıtlı sunucu yok. Yeni Kur ile kur.";
                    TxtServerProps.Text = "";
                    return;
                }
                if (sec < 0) sec = 0;
                LstSunucular.SelectedIndex = sec;
                SeciliSunucuYukle(liste[sec]);
            }
            catch { }
        }

        // Seçili sunucu için katalogdan plugin ekle
        private async void BtnServerPlugin_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string kl = SeciliSunucuKlasoru();
                if (string.IsNullOrEmpty(kl)) return;
                SunucuKaydi bul = null;
                foreach (SunucuKaydi k in YerelSunuculariTara()) { if (string.Equals(k.Klasor, kl, StringComparison.OrdinalIgnoreCase)) { bul = k; break; } }
                if (bul == null) return;
                _pluginHedefKlasor = Path.Combine(kl, "plugins");
                _pluginHedefSurum = bul.Surum;
                GrdServerimModal.Visibility = Visibility.Collapsed;
                GrdKurPluginModal.Visibility = Visibility.Visible;
                await KurPluginListesiniDoldur(bul.Surum, null);
            }
            catch { }
        }

        private void BtnPropsKaydet_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string kl = SeciliSunucuKlasoru();
                if (string.IsNullOrEmpty(kl)) return;
                File.WriteAllText(Path.Combine(kl, "server.properties"), TxtServerProps.Text ?? "");
                TxtServerimDurum.Text = "server.properties kaydedildi. Değişiklik için sunucuyu yeniden başlat.";
                DurumuKaydetAsync(); // sunucu listesi/port degisince bulutta guncel kalsin
            }
            catch (Exception ex) { TxtServerimDurum.Text = "Kaydedilemedi: " + ex.Message; }
        }

        // Sunucunun ozel java/bin/java.exe'si varsa onu, yoksa sistem java'sini don
        private string KlasorJavaExe(string klasor)
        {
            try
            {
                string yerel = Path.Combine(klasor, "java", "bin", "java.exe");
                if (File.Exists(yerel)) return yerel;
            }
            catch { }
            return "java";
        }

        private bool SunucuyuBaslat(string klasor, string javaExe)
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = javaExe;
                psi.Arguments = "-Xmx2G -jar paper.jar nogui";
                psi.WorkingDirectory = klasor;
                psi.UseShellExecute = false;
                // Konsolu gizli degil: hata varsa host gorsun
                psi.CreateNoWindow = false;
                Process p = Process.Start(psi);
                if (p != null)
                {
                    // Calisan java PID'ini kaydet (durdur butonu calisan prosesi bulup kapatsin diye)
                    try { File.WriteAllText(Path.Combine(klasor, "bridger.pid"), p.Id.ToString()); }
                    catch { }
                    return true;
                }
            }
            catch { }
            return false;
        }

        private void BtnServerBaslat_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string kl = SeciliSunucuKlasoru();
                if (string.IsNullOrEmpty(kl)) return;
                if (SunucuyuBaslat(kl, KlasorJavaExe(kl)))
                {
                    TxtServerimDurum.Text = "Başlatma komutu verildi, port yoklanıyor...";
                    ServerimYenile();
                }
                else TxtServerimDurum.Text = "Başlatılamadı. Java kurulu mu? (SUNUCU KUR Java'yı otomatik indirir)";
            }
            catch { }
        }

        private void BtnServerDurdur_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string kl = SeciliSunucuKlasoru();
                if (string.IsNullOrEmpty(kl)) return;
                bool durdurdu = false;
                try
                {
                    string pidYol = Path.Combine(kl, "bridger.pid");
                    if (File.Exists(pidYol))
                    {
                        int pid;
                        if (int.TryParse(File.ReadAllText(pidYol).Trim(), out pid))
                        {
                            try
                            {
                                Process p = Process.GetProcessById(pid);
                                // Sadece hala calisiyorsa ve java benzeri isimliyse oldur
                                if (p != null && !p.HasExited)
                                {
                                    string isim = "";
                                    try { isim = p.ProcessName.ToLowerInvariant(); } catch { }
                                    if (isim.Contains("java")) { p.Kill(); durdurdu = true; }
                                }
                            }
                            catch { }
                        }
                        try { File.Delete(pidYol); } catch { }
                    }
                }
                catch { }
                TxtServerimDurum.Text = durdurdu ? "Durdurma komutu verildi." : "Kayıtlı işlem bulunamadı (konsolu el ile kapat).";
                ServerimYenile();
            }
            catch { }
        }

        // Cihaz kimligi: donanim seri numaralarindan (yoksa MachineGuid, o da yoksa kayitli rastgele kimlik) SHA-256
        private static string DonanimKimligi()
        {
            if (!string.IsNullOrEmpty(_makineKimligi)) return _makineKimligi;

            try
            {
                List<string> parcalar = new List<string>();
                try
                {
                    using (ManagementObjectSearcher arayici = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BaseBoard"))
                    {
                        foreach (ManagementObject mo in arayici.Get())
                        {
                            try { parcalar.Add("mb:" + mo["SerialNumber"]?.ToString()); } catch { }
                        }
                    }
                }
                catch { }
                try
                {
                    using (ManagementObjectSearcher arayici = new ManagementObjectSearcher("SELECT ProcessorId FROM Win32_Processor"))
                    {
                        foreach (ManagementObject mo in arayici.Get())
                        {
                            try { parcalar.Add("cpu:" + mo["ProcessorId"]?.ToString()); } catch { break; }
                        }
                    }
                }
                catch { }
                try
                {
                    using (ManagementObjectSearcher arayici = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_DiskDrive"))
                    {
                        foreach (ManagementObject mo in arayici.Get())
                        {
                            try { parcalar.Add("disk:" + mo["SerialNumber"]?.ToString()); } catch { }
                        }
                    }
                }
                catch { }

                string birlesik = string.Join("|", parcalar.ToArray()).Replace(" ", "").ToLowerInvariant();
                string[] gecersizler = { "none", "00000000", "default", "systemserialnumber", "tobefilled", "notspecified", "unknown", "vmware", "null" };
                foreach (string g in gecersizler) birlesik = birlesik.Replace(g, "");

                if (birlesik.Replace("|", "").Replace(":", "").Length >= 16)
                {
                    using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
                    {
                        byte[] ozet = sha.ComputeHash(Encoding.UTF8.GetBytes("bridger-hwid-v1|" + birlesik));
                        _makineKimligi = BitConverter.ToString(ozet).Replace("-", "").ToLowerInvariant();
                        return _makineKimligi;
                    }
                }
            }
            catch { }

            try
            {
                object makineGuid = Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Cryptography", "MachineGuid", null);
                if (makineGuid != null && makineGuid.ToString().Length >= 8)
                {
                    using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
                    {
                        byte[] ozet = sha.ComputeHash(Encoding.UTF8.GetBytes("bridger-hwid-v1|" + makineGuid.ToString()));
                        _makineKimligi = BitConverter.ToString(ozet).Replace("-", "").ToLowerInvariant();
                        return _makineKimligi;
                    }
                }
            }
            catch { }

            try
            {
                string klasor = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MinecraftBridger");
                Directory.CreateDirectory(klasor);
                string dosya = Path.Combine(klasor, "makine.id");
                if (File.Exists(dosya))
                {
                    string kayitli = File.ReadAllText(dosya).Trim().ToLowerInvariant();
                    if (kayitli.Length == 64)
                    {
                        _makineKimligi = kayitli;
                        return kayitli;
                    }
                }
                _makineKimligi = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N").Substring(0, 32);
                try { File.WriteAllText(dosya, _makineKimligi); } catch { }
                return _makineKimligi;
            }
            catch { }

            _makineKimligi = "bilinmeyen-cihaz";
            return _makineKimligi;
        }

        // Ekranda gorunecek nick: hesap oyuncu adi > kullanici adi > varsayilan
        private string EkranNicki(string varsayilan)
        {
            if (!string.IsNullOrEmpty(_hesapOyuncu)) return _hesapOyuncu;
            if (!string.IsNullOrEmpty(_hesapKullanici)) return _hesapKullanici;
            return string.IsNullOrEmpty(varsayilan) ? "Oyuncu" : varsayilan;
        }

        private async void KatilimBildirAsync()
        {
            try
            {
                if (string.IsNullOrEmpty(_hesapToken)) return;
                string hwid = await Task.Run(delegate { return DonanimKimligi(); });
                if (string.IsNullOrEmpty(hwid)) return;
                var govde = new Dictionary<string, object> { { "hwid", hwid } };
                await HesapApiAsync("/api/hesap/katilim-bildirimi", "POST", _jsonSerializer.Serialize(govde), _hesapToken);
            }
            catch { }
        }

        // "Olabilirim" butonu: bu bilgisayari (HWID) kisa sureligine guvenli olarak sunucuya bildir.
        private async void BtnKatilacagim_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (string.IsNullOrEmpty(_hesapToken)) { TxtServerimDurum.Text = "Önce giriş yapmalısın."; return; }
                TxtServerimDurum.Text = "Bu bilgisayar kaydediliyor...";
                string hwid = await Task.Run(delegate { return DonanimKimligi(); });
                var govde = new Dictionary<string, object> { { "hwid", hwid } };
                string json = await HesapApiAsync("/api/hesap/katilim-bildirimi", "POST", _jsonSerializer.Serialize(govde), _hesapToken);
                TxtServerimDurum.Text = (!string.IsNullOrEmpty(json) && json.Contains("\"ok\"")) ? "Bu bilgisayar 3 dk boyunca güvenli sayılacak. Oyundan sahip adınla girebilirsin." : "Kaydedilemedi.";
            }
            catch { }
        }

        private void BtnServerKlasor_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string kl = SeciliSunucuKlasoru();
                if (string.IsNullOrEmpty(kl)) return;
                Process.Start(new ProcessStartInfo { FileName = kl, UseShellExecute = true });
            }
            catch { }
        }

        // ---------- Java bootstrap (sistemde yeterli Java yoksa katalogdan indir) ----------

        // Sürüm -> gerekli Java ana (1.16 ve alti=11, 1.17-1.20.4=17, 1.20.5+ ve diger=21)
        private int GerekliJavaSurumu(string surum)
        {
            try
            {
                string s = (surum ?? "").Trim();
                if (s.StartsWith("1."))
                {
                    string[] p = s.Split('.');
                    int m = 0, b = 0;
                    if (p.Length > 1) int.TryParse(p[1], out m);
                    if (p.Length > 2) int.TryParse(p[2], out b);
                    if (m < 17) return 11;     // 1.16 ve alti
                    if (m == 17) return 17;    // 1.17
                    if (m <= 19) return 17;    // 1.18, 1.19
                    if (m == 20)               // 1.20
                    {
                        return (b >= 5) ? 21 : 17; // 1.20.5 ve ustu Java 21
                    }
                    return 21;                 // 1.21 ve ustu
                }
            }
            catch { }
            return 21;
        }

        // Sistem Java'sinin ana surumunu bulmak
        private int SistemJavaSurumu()
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = "java";
                psi.Arguments = "-version";
                psi.UseShellExecute = false;
                psi.RedirectStandardError = true;
                psi.RedirectStandardOutput = true;
                psi.CreateNoWindow = true;
                using (Process p = Process.Start(psi))
                {
                    if (p == null) return 0;
                    string hataCiktisi = "";
                    try { hataCiktisi = p.StandardError.ReadToEnd(); } catch { }
                    try
                    {
                        if (!p.WaitForExit(5000)) { try { p.Kill(); } catch { } return 0; }
                    }
                    catch { }
                    string[] satirlar = hataCiktisi.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (string satir in satirlar)
                    {
                        string s = satir.Trim();
                        int q1 = s.IndexOf('"');
                        if (q1 < 0) continue;
                        int q2 = s.IndexOf('"', q1 + 1);
                        if (q2 < 0) continue;
                        string dizi = s.Substring(q1 + 1, q2 - q1 - 1); // ör. 1.8.0_231 | 17.0.9 | 21.0.3
                        string[] par = dizi.Split('.');
                        if (par.Length == 0) continue;
                        if (par[0] == "1" && par.Length > 1)
                        {
                            int v; if (int.TryParse(par[1], out v)) return v;
                        }
                        else
                        {
                            int v; if (int.TryParse(par[0], out v)) return v;
                        }
                    }
                }
            }
            catch { }
            return 0;
        }

        // Çalıştırma icin Java yolunu sagla: sistem yeterliyse "java", degilse katalogdan indirip exe yolunu don
        private async Task<string> JavaCalismaZamaniSaglaAsync(string surum, string klasor)
        {
            int gerek = GerekliJavaSurumu(surum);
            try
            {
                int sistem = SistemJavaSurumu();
                if (sistem >= gerek) return "java";
                string json = await _httpClient.GetStringAsync(string.Format("{0}://{1}:{2}/api/java", SUNUCU_SSL ? "https" : "http", SUNUCU_IP, SUNUCU_PORT));
                object[] liste = _jsonSerializer.DeserializeObject(json) as object[];
                string secilen = null;
                if (liste != null)
                {
                    foreach (object o in liste)
                    {
                        var d = o as Dictionary<string, object>;
                        if (d == null || !d.ContainsKey("name") || d["name"] == null) continue;
                        string ad = d["name"].ToString();
                        if (ad.StartsWith("win-x64-" + gerek.ToString()))
                        {
                            secilen = ad; break;
                        }
                    }
                    if (secilen == null)
                    {
                        // Tam eslesme yoksa yeterli olan ilk (daha yeni) Java
                        foreach (object o in liste)
                        {
                            var d = o as Dictionary<string, object>;
                            if (d == null || !d.ContainsKey("name") || d["name"] == null) continue;
                            string ad = d["name"].ToString();
                            if (!ad.StartsWith("win-x64-")) continue;
                            string num = ad.Substring("win-x64-".Length).Split('.')[0];
                            int sv; if (int.TryParse(num, out sv) && sv >= gerek) { secilen = ad; break; }
                        }
                    }
                }
                if (string.IsNullOrEmpty(secilen)) return "java";
                string javaDir = Path.Combine(klasor, "java");
                string exeYolu = Path.Combine(javaDir, "bin", "java.exe");
                if (File.Exists(exeYolu)) return exeYolu;
                KurDurum("Java " + gerek.ToString() + " katalogdan indiriliyor...");
                Directory.CreateDirectory(javaDir);
                string zip = Path.Combine(klasor, "java.zip");
                using (System.Net.WebClient wc = new System.Net.WebClient())
                {
                    await wc.DownloadFileTaskAsync(new Uri(string.Format("{0}://{1}:{2}/download/java/{3}", SUNUCU_SSL ? "https" : "http", SUNUCU_IP, SUNUCU_PORT, Uri.EscapeDataString(secilen))), zip);
                }
                KurDurum("Java açılıyor...");
                await Task.Run(delegate { ZipFile.ExtractToDirectory(zip, javaDir); });
                try { File.Delete(zip); } catch { }
                // Bazi jdk zip'leri icinde bir ust klasor acar (java\bin degil java\x\bin) — duzelt
                try
                {
                    string[] alt = Directory.GetDirectories(javaDir);
                    if (alt.Length == 1 && !File.Exists(exeYolu))
                    {
                        string ic = alt[0];
                        if (File.Exists(Path.Combine(ic, "bin", "java.exe")))
                        {
                            foreach (string f in Directory.GetFiles(ic)) { File.Move(f, Path.Combine(javaDir, Path.GetFileName(f))); }
                            foreach (string d in Directory.GetDirectories(ic)) { Directory.Move(d, Path.Combine(javaDir, Path.GetFileName(d))); }
                            try { Directory.Delete(ic); } catch { }
                        }
                    }
                }
                catch { }
                if (File.Exists(exeYolu)) return exeYolu;
                return "java"; // ozel java kurulamadiysa sistem
            }
            catch { return "java"; }
        }

        // ---------- Oda kapat ----------

        private void BtnOdayiKapat_Click(object sender, RoutedEventArgs e)
        {
            OdayiVeBaglantilariKapat();
            KategoriFiltresiniUygula();
        }

        // Oda kapatilirken bağlantı/oturum temizliği
        private void OdayiVeBaglantilariKapat()
        {
            BrdHostBilgiBandi.Visibility = Visibility.Collapsed;
            if (_aktifKurulanOda != null) { _tumOdalar.Remove(_aktifKurulanOda); _aktifKurulanOda = null; }

            TunelleriKapat();       // yerel soketler + listeler
            LanIlaniDurdur();        // UDP multicast
            WebSocketBaglantisiniKapat(); // TcpClient/SslStream
        }

        private async void BtnKatil_Click(object sender, RoutedEventArgs e)
        {
            Button btn = sender as Button;
            if (btn == null) return;

            OdaModel secilenOda = btn.Tag as OdaModel;
            if (secilenOda == null) return;

            // Odanın bilinen maskeli IP'si; sunucu yeni adres verirse o kullanılır.
            string maskeliIp = string.IsNullOrWhiteSpace(secilenOda.MaskeliIp) ? string.Format("{0}:5544", SUNUCU_IP) : secilenOda.MaskeliIp;

            string sunucuMaskeliIp = await SunucuyaKatilmaSinyaliGonderAsync(secilenOda);
            if (!string.IsNullOrEmpty(sunucuMaskeliIp))
            {
                maskeliIp = sunucuMaskeliIp;
                secilenOda.MaskeliIp = maskeliIp;
            }

            try
            {
                Clipboard.SetText(maskeliIp);
            }
            catch
            {
                Clipboard.SetDataObject(maskeliIp, true);
            }

            MessageBox.Show("IP Kopyalandı, Minecraft'a girip Doğrudan Bağlan kısmına yapıştırın", "Bağlantı Hazır (" + maskeliIp + ")", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        // Dogrudan-IP sunucu sertifikasi dogrulamasi.
        // Zincir hatasi varsa yeniden kurmayi dener; olmazsa sertifika CN'si sunucu IP'sine esitse kabul eder.
        private static bool SertifikaDogrula(object sender, X509Certificate sertifika, X509Chain zincir, SslPolicyErrors hatalar)
        {
            try
            {
                if (hatalar == SslPolicyErrors.None) return true;
                // Yalniz zincir hatasinda zinciri (iptal denetimi olmadan) yeniden kurmayi dene
                if (hatalar == SslPolicyErrors.RemoteCertificateChainErrors)
                {
                    try
                    {
                        X509Certificate2 c2 = new X509Certificate2(sertifika);
                        try
                        {
                            X509Chain ch = new X509Chain();
                            ch.ChainPolicy.VerificationFlags = X509VerificationFlags.NoFlag;
                            ch.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                            bool dogru = ch.Build(c2);
                            ch.Reset();
                            if (dogru) return true;
                        }
                        finally
                        {
                            c2.Reset();
                        }
                    }
                    catch { }
                }
                // Subject CN icinde hedef IP var mı
                try
                {
                    X509Certificate2 c2 = new X509Certificate2(sertifika);
                    try
                    {
                        string subj = c2.Subject;
                        int idx = subj.IndexOf("CN=", StringComparison.OrdinalIgnoreCase);
                        if (idx >= 0)
                        {
                            string cn = subj.Substring(idx + 3);
                            int sonra = cn.IndexOf(',');
                            if (sonra >= 0) cn = cn.Substring(0, sonra);
                            cn = cn.Trim();
                            if (SUNUCU_IP.Equals(cn, StringComparison.OrdinalIgnoreCase)) return true;
                        }
                    }
                    finally
                    {
                        c2.Reset();
                    }
                }
                catch { }
                return false;
            }
            catch { return false; }
        }

        // Sunucuya WebSocket ile bağlan, CREATE_ROOM gönder; atanan maskeli IP'yi döndür (yayınlanamazsa null)
        private async Task<string> SunucuyaOdaKaydetAsync(OdaModel oda, int yerelPort)
        {
            try
            {
                WebSocketBaglantisiniKapat();
                _wsCts = new CancellationTokenSource();

                _wsTcpClient = new TcpClient();
                _wsTcpClient.NoDelay = true;
                Task baglantiTask = _wsTcpClient.ConnectAsync(SUNUCU_IP, SUNUCU_PORT);
                var tamamlanan = await Task.WhenAny(baglantiTask, Task.Delay(3500));

                if (tamamlanan != baglantiTask || !_wsTcpClient.Connected)
                {
                    return null; // timeout → yayinlanamadi
                }

                var temel = _wsTcpClient.GetStream();

                if (SUNUCU_SSL)
                {
                    // TLS: handshake basarisizsa yayinlanamadi
                    try
                    {
                        var ssl = new SslStream(temel, false, SertifikaDogrula);
                        ssl.ReadTimeout = 8000;
                        ssl.WriteTimeout = 8000;
                        ssl.AuthenticateAsClient(SUNUCU_IP);
                        if (!ssl.IsAuthenticated) throw new Exception("TLS kurulamadi");
                        _wsStream = ssl;
                    }
                    catch
                    {
                        try { _wsTcpClient.Close(); } catch { }
                        return null;
                    }
                }
                else
                {
                    // Gelistirme icin HTTP/WS
                    _wsStream = temel;
                }

                // WebSocket handshake
                string wsKey = Convert.ToBase64String(Guid.NewGuid().ToByteArray());
                string handshakeIstek = string.Format("GET / HTTP/1.1\r\nHost: {0}:{1}\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Key: {2}\r\nSec-WebSocket-Version: 13\r\n\r\n",
                    SUNUCU_IP, SUNUCU_PORT, wsKey);

                byte[] handshakeBytes = Encoding.UTF8.GetBytes(handshakeIstek);
                await _wsStream.WriteAsync(handshakeBytes, 0, handshakeBytes.Length);

                byte[] yanitBuffer = new byte[1024];
                int okunan = await _wsStream.ReadAsync(yanitBuffer, 0, yanitBuffer.Length);
                string handshakeYanit = Encoding.UTF8.GetString(yanitBuffer, 0, okunan);

                if (!handshakeYanit.Contains("101"))
                {
                    return null; // yayinlanamadi
                }

                // HWID: odayi acan cihazi hesapla eslemek icin
                string hwidGonder = "";
                try { hwidGonder = await Task.Run(delegate { return DonanimKimligi(); }); } catch { }
                var paket = new Dictionary<string, object> {
                    { "type", "CREATE_ROOM" }, { "odaAdi", oda.OdaAdi }, { "kurucu", oda.Kurucu },
                    { "kategori", oda.Kategori }, { "aktifOyuncu", oda.AktifOyuncu },
                    { "maksOyuncu", oda.MaksOyuncu }, { "surum", oda.Surum }, { "yerelPort", yerelPort },
                    { "hesapToken", _hesapToken ?? "" }, { "hwid", hwidGonder ?? "" }
                };
                string jsonPaket = _jsonSerializer.Serialize(paket);
                await WebSocketMetinGonderAsync(_wsStream, jsonPaket);

                // Sunucudan JSON cevap (arada gelen ping'lere pong verilir)
                string wsYanit = await WebSocketMetinOkuPingCevapliAsync(_wsStream, 8000);
                // Oda açık kaldıkça sunucuyu dinle
                WsDinlemeDongusunuBaslat();

                if (!string.IsNullOrEmpty(wsYanit))
                {
                    var yanitVeri = _jsonSerializer.DeserializeObject(wsYanit) as Dictionary<string, object>;
                    if (yanitVeri != null)
                    {
                        object tipDeger;
                        if (yanitVeri.TryGetValue("type", out tipDeger) && tipDeger != null &&
                            string.Equals(tipDeger.ToString(), "ROOM_ERROR", StringComparison.OrdinalIgnoreCase))
                        {
                            // Sunucu odayi reddetti (plan/abonelik vb.)
                            return null;
                        }
                        if (yanitVeri.ContainsKey("id") && yanitVeri["id"] != null) oda.Id = yanitVeri["id"].ToString();
                        if (yanitVeri.ContainsKey("maskeliIp") && yanitVeri["maskeliIp"] != null) return yanitVeri["maskeliIp"].ToString();
                    }
                }
            }
            catch (Exception)
            {
                // Bağlantı hatasında yayinlanamadi
            }

            return null;
        }

        // Katilimci: oda sahibinin baglantisindan ayri, tek seferlik bir WS baglantisiyla JOIN_ROOM gonder ve yanit bekle
        private async Task<string> SunucuyaKatilmaSinyaliGonderAsync(OdaModel oda)
        {
            try
            {
                using (TcpClient joinClient = new TcpClient())
                {
                    joinClient.NoDelay = true;
                    Task baglantiTask = joinClient.ConnectAsync(SUNUCU_IP, SUNUCU_PORT);
                    var tamamlanan = await Task.WhenAny(baglantiTask, Task.Delay(2500));

                    if (tamamlanan != baglantiTask || !joinClient.Connected)
                    {
                        return oda.MaskeliIp; // offline gibi davran
                    }

                    // Akis, using(TcpClient) kapanisinda birlikte kapanir.
                    Stream stream = joinClient.GetStream();
                    if (SUNUCU_SSL)
                    {
                        try
                        {
                            var ssl = new SslStream(stream, false, SertifikaDogrula);
                            ssl.ReadTimeout = 8000; ssl.WriteTimeout = 8000;
                            ssl.AuthenticateAsClient(SUNUCU_IP);
                            if (!ssl.IsAuthenticated) throw new Exception("TLS kurulamadi");
                            stream = ssl;
                        }
                        catch { return oda.MaskeliIp; }
                    }

                    // WS handshake (base64 Sec-WebSocket-Key)
                    string wsKey = Convert.ToBase64String(Guid.NewGuid().ToByteArray());
                    string handshakeIstek = string.Format("GET / HTTP/1.1\r\nHost: {0}:{1}\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Key: {2}\r\nSec-WebSocket-Version: 13\r\n\r\n",
                        SUNUCU_IP, SUNUCU_PORT, wsKey);
                    byte[] handshakeBytes = Encoding.UTF8.GetBytes(handshakeIstek);
                    await stream.WriteAsync(handshakeBytes, 0, handshakeBytes.Length);

                    byte[] yanitBuffer = new byte[1024];
                    int okunan = await stream.ReadAsync(yanitBuffer, 0, yanitBuffer.Length);
                    string handshakeYanit = Encoding.UTF8.GetString(yanitBuffer, 0, okunan);
                    if (!handshakeYanit.Contains("101")) return oda.MaskeliIp;

                    // JOIN_ROOM paketi
                    string katilimciAdi = EkranNicki("OyuncuTR");
                    var joinPaket = new Dictionary<string, object> {
                        { "type", "JOIN_ROOM" }, { "roomId", oda.Id }, { "oyuncuAdi", katilimciAdi }
                    };
                    string jsonPaket = _jsonSerializer.Serialize(joinPaket);
                    await WebSocketMetinGonderAsync(stream, jsonPaket);

                    // Sunucudan canli cevap bekle (wsYanit)
                    string wsYanit = await WebSocketMetinOkuPingCevapliAsync(stream, 6000);
                    if (!string.IsNullOrEmpty(wsYanit))
                    {
                        var yanitVeri = _jsonSerializer.DeserializeObject(wsYanit) as Dictionary<string, object>;
                        if (yanitVeri != null && yanitVeri.ContainsKey("maskeliIp") && yanitVeri["maskeliIp"] != null)
                        {
                            return yanitVeri["maskeliIp"].ToString();
                        }
                    }
                }
            }
            catch (Exception) { }

            return oda.MaskeliIp;
        }

        // --- WebSocket frame yardımcıları ---

        private Task WebSocketMetinGonderAsync(Stream stream, string mesaj)
        {
            byte[] payload = Encoding.UTF8.GetBytes(mesaj);
            return WebSocketFrameGonderAsync(stream, 0x1, payload);
        }

        private async Task WebSocketFrameGonderAsync(Stream stream, byte opcode, byte[] yuk)
        {
            if (yuk == null) yuk = new byte[0];
            byte[] maskKey = new byte[4];
            lock (_maskRastgele)
            {
                _maskRastgele.NextBytes(maskKey);
            }

            using (MemoryStream ms = new MemoryStream())
            {
                ms.WriteByte((byte)(0x80 | (opcode & 0x0F)));
                if (yuk.Length < 126)
                {
                    ms.WriteByte((byte)(0x80 | yuk.Length));
                }
                else if (yuk.Length <= 65535)
                {
                    ms.WriteByte((byte)0xFE);
                    ms.WriteByte((byte)((yuk.Length >> 8) & 0xFF));
                    ms.WriteByte((byte)(yuk.Length & 0xFF));
                }
                else
                {
                    throw new InvalidOperationException("WebSocket yuku 64KB sinirini asiyor.");
                }

                ms.Write(maskKey, 0, 4);
                for (int i = 0; i < yuk.Length; i++)
                {
                    ms.WriteByte((byte)(yuk[i] ^ maskKey[i % 4]));
                }
                byte[] cerceveBytes = ms.ToArray();
                await stream.WriteAsync(cerceveBytes, 0, cerceveBytes.Length);
            }
        }

        // --- TAM OKUMA (TLS akışında baytlar parça parça gelir) ---
        // count bayt okunana kadar döngüyle okur; akış ortasında biterse false
        private async Task<bool> WebSocketTamOkuAsync(Stream stream, byte[] buffer, int offset, int count, CancellationToken token)
        {
            int toplam = 0;
            while (toplam < count)
            {
                int parca;
                try
                {
                    parca = await stream.ReadAsync(buffer, offset + toplam, count - toplam, token);
                }
                catch (OperationCanceledException) { return false; }
                catch (ObjectDisposedException) { return false; }
                catch (IOException) { return false; }
                if (parca <= 0) return false; // akis sonu/dropped
                toplam += parca;
            }
            return true;
        }

        // Tek frame oku (baslik, uzatilmis uzunluk, maske, yuk)
        private async Task<WsFrame> WebSocketFrameOkuAsync(Stream stream, CancellationToken token)
        {
            try
            {
                byte[] baslik = new byte[2];
                if (!await WebSocketTamOkuAsync(stream, baslik, 0, 2, token))
                    return null;

                byte opcode = (byte)(baslik[0] & 0x0F);
                bool maskeli = (baslik[1] & 0x80) != 0;
                long uzunluk = baslik[1] & 0x7F;

                if (uzunluk == 126)
                {
                    byte[] ek = new byte[2];
                    if (!await WebSocketTamOkuAsync(stream, ek, 0, 2, token)) return null;
                    uzunluk = (ek[0] << 8) | ek[1];
                }
                else if (uzunluk == 127)
                {
                    byte[] ek = new byte[8];
                    if (!await WebSocketTamOkuAsync(stream, ek, 0, 8, token)) return null;
                    uzunluk = 0;
                    for (int i = 0; i < 8; i++)
                        uzunluk = (uzunluk << 8) | ek[i];
                }

                if (uzunluk < 0 || uzunluk > 262144) return null; // ust sınır

                byte[] maske = null;
                if (maskeli)
                {
                    maske = new byte[4];
                    if (!await WebSocketTamOkuAsync(stream, maske, 0, 4, token)) return null;
                }

                byte[] yuk = new byte[uzunluk];
                if (uzunluk > 0 && !await WebSocketTamOkuAsync(stream, yuk, 0, (int)uzunluk, token))
                    return null;

                if (maskeli && maske != null)
                {
                    for (long i = 0; i < uzunluk; i++)
                        yuk[i] = (byte)(yuk[i] ^ maske[i % 4]);
                }

                return new WsFrame { Opcode = opcode, Yuk = yuk };
            }
            catch
            {
                return null;
            }
        }

        // Zaman asimli frame okuma (sure dolarsa null)
        private async Task<WsFrame> WebSocketFrameOkuZamanAsimliAsync(Stream stream, int zamanAsimiMs)
        {
            Task<WsFrame> okuma = WebSocketFrameOkuAsync(stream, CancellationToken.None);
            Task biten = await Task.WhenAny(okuma, Task.Delay(zamanAsimiMs));
            if (biten != okuma) return null;
            try { return await okuma; } catch { return null; }
        }

        private async Task<string> WebSocketMetinOkuPingCevapliAsync(Stream stream, int zamanAsimiMs)
        {
            DateTime bitis = DateTime.UtcNow.AddMilliseconds(zamanAsimiMs);
            while (true)
            {
                int kalan = (int)(bitis - DateTime.UtcNow).TotalMilliseconds;
                if (kalan <= 0) return null;

                WsFrame cerceve = await WebSocketFrameOkuZamanAsimliAsync(stream, kalan);
                if (cerceve == null) return null;

                if (cerceve.Opcode == 0x9)
                {
                    try { await WebSocketFrameGonderAsync(stream, 0xA, cerceve.Yuk); }
                    catch { return null; }
                }
                else if (cerceve.Opcode == 0x8) return null;
                else if (cerceve.Opcode == 0x1 && cerceve.Yuk != null)
                {
                    // Text JSON cevap geldi
                    return Encoding.UTF8.GetString(cerceve.Yuk);
                }
                // Diğer opcode bu bağlamda beklenmez; atla
            }
        }

        private void WsDinlemeDongusunuBaslat()
        {
            // Alanlar degisebilecegi icin yerel kopyayla calis
            Stream stream = _wsStream;
            CancellationTokenSource cts = _wsCts;
            if (stream == null || cts == null) return;

            Task.Run(async () =>
            {
                try
                {
                    while (!cts.Token.IsCancellationRequested)
                    {
                        WsFrame cerceve = await WebSocketFrameOkuAsync(stream, cts.Token);
                        if (cerceve == null) break;

                        if (cerceve.Opcode == 0x9)
                        {
                            try { await WsGuvenliGonderAsync(stream, 0xA, cerceve.Yuk); }
                            catch { break; }
                        }
                        else if (cerceve.Opcode == 0x8) break;
                        else if (cerceve.Opcode == 0x2)
                        {
                            // Sunucudan gelen tünel baytlarını yerel oyuna yaz.
                            TunnelVerisiniYereleYaz(cerceve.Yuk);
                        }
                        else if (cerceve.Opcode == 0x1)
                        {
                            // Metin: sunucudan TUNNEL_OPEN/CLOSE vb. gelir; işle.
                            TunnelMetinIsle(cerceve.Yuk);
                        }
                    }
                }
                catch { }
            });
        }

        private void WebSocketBaglantisiniKapat()
        {
            try
            {
                if (_wsCts != null) { _wsCts.Cancel(); _wsCts.Dispose(); _wsCts = null; }
                if (_wsStream != null) { _wsStream.Close(); _wsStream = null; }
                if (_wsTcpClient != null) { _wsTcpClient.Close(); _wsTcpClient = null; }
            }
            catch { }
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            OdayiVeBaglantilariKapat();
            try { DurumuKaydetAsync(); } catch { }
            try { TepsiSimgesiniKapat(); } catch { }
        }
    }
}
