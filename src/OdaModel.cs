/*
 * Holds one room's details as bindable state for a WPF screen and derives display values from
 * them: visibility, badge text, colour and button text. Plain setters store a field and raise
 * PropertyChanged for that one name. The setters of AktifOyuncu, MaksOyuncu, HerkeseAcik and
 * BenimOdam also raise the names of the read-only properties that read them. Those properties
 * recompute on every read, so a binding only sees a new value when one of these notifications is
 * raised. Any new derived property must be added to the notification list of each setter it reads.
 */
using System;
using System.ComponentModel;
using System.Windows; // Visibility icin

namespace MinecraftBridger
{
    public class OdaModel : INotifyPropertyChanged
    {
        #region Private Alanlar (Değişken Saklama)

        // Oda bilgileri
        private string _id;
        private string _odaAdi;         // Tunnel'ın Name'i
        private string _kurucu;
        private string _kategori;

        // Oyuncu bilgileri
        private int _aktifOyuncu;
        private int _maksOyuncu;

        // Sunucu bilgileri
        private string _surum;
        private string _maskeliIp;
        /// <summary>
        /// Rooms start public, so a new instance shows KatilGorunumu as visible until this is set
        /// to false.
        /// </summary>
        private bool _herkeseAcik = true;
        private bool _benimOdam;

        // Yerel MC Server
        private int _yerelPort = 25565;

        // LAN Gosteri
        private bool _lanGoster = true;

        #endregion

        #region Public Özellikler

        public string Id { get { return _id; } set { _id = value; OnPropertyChanged("Id"); } }
        public string OdaAdi { get { return _odaAdi; } set { _odaAdi = value; OnPropertyChanged("OdaAdi"); } }
        public string Kurucu { get { return _kurucu; } set { _kurucu = value; OnPropertyChanged("Kurucu"); } }
        public string Kategori { get { return _kategori; } set { _kategori = value; OnPropertyChanged("Kategori"); } }

        /// <summary>
        /// Also raises the derived player properties, since they have no setters and the screen
        /// only refreshes them through these notifications.
        /// </summary>
        public int AktifOyuncu { get { return _aktifOyuncu; } set { _aktifOyuncu = value; OnPropertyChanged("AktifOyuncu"); OnPropertyChanged("OyuncuSayisiMetni"); OnPropertyChanged("DolulukOrani"); OnPropertyChanged("DurumRenkHex"); OnPropertyChanged("ButonMetni"); } }
        public int MaksOyuncu { get { return _maksOyuncu; } set { _maksOyuncu = value; OnPropertyChanged("MaksOyuncu"); OnPropertyChanged("OyuncuSayisiMetni"); OnPropertyChanged("DolulukOrani"); OnPropertyChanged("DurumRenkHex"); OnPropertyChanged("ButonMetni"); } }

        public string Surum { get { return _surum; } set { _surum = value; OnPropertyChanged("Surum"); } }
        public string MaskeliIp { get { return _maskeliIp; } set { _maskeliIp = value; OnPropertyChanged("MaskeliIp"); } }

        public bool HerkeseAcik
        {
            get { return _herkeseAcik; }
            set
            {
                _herkeseAcik = value; OnPropertyChanged("HerkeseAcik");
                // The visibility and badge properties read both HerkeseAcik and BenimOdam, so the
                // same four names are raised here and in the BenimOdam setter.
                OnPropertyChanged("KatilGorunumu"); OnPropertyChanged("YayinlaGorunumu"); OnPropertyChanged("DurumRozeti"); OnPropertyChanged("RozetGorunumu");
            }
        }

        public bool BenimOdam
        {
            get { return _benimOdam; }
            set
            {
                _benimOdam = value; OnPropertyChanged("BenimOdam");
                OnPropertyChanged("KatilGorunumu"); OnPropertyChanged("YayinlaGorunumu"); OnPropertyChanged("DurumRozeti"); OnPropertyChanged("RozetGorunumu");
            }
        }

        public int YerelPort { get { return _yerelPort; } set { _yerelPort = value; OnPropertyChanged("YerelPort"); } }

        #endregion

        #region UI Cache Özellikleri

        public Visibility KatilGorunumu { get { return HerkeseAcik ? Visibility.Visible : Visibility.Collapsed; } }
        /// <summary>
        /// Only an own room that is not public shows this, while KatilGorunumu is visible for any
        /// public room, own rooms included.
        /// </summary>
        public Visibility YayinlaGorunumu { get { return (BenimOdam && !HerkeseAcik) ? Visibility.Visible : Visibility.Collapsed; } }
        /// <summary>
        /// An own public room gives "YAYINDA", an own non-public room gives "OZEL", and any room
        /// not owned gives an empty string, which RozetGorunumu hides anyway.
        /// </summary>
        public string DurumRozeti { get { if (HerkeseAcik) return BenimOdam ? "YAYINDA" : ""; return BenimOdam ? "OZEL" : ""; } }
        public Visibility RozetGorunumu { get { return BenimOdam ? Visibility.Visible : Visibility.Collapsed; } }
        /// <summary>
        /// Card colour by how full the room is: green while there is room, amber from 75%, red when full.
        /// </summary>
        public string DurumRenkHex { get { double oran = DolulukOrani; if (oran >= 100) return "#D32F2F"; return oran >= 75 ? "#FF9E22" : "#43A047"; } }
        /// <summary>
        /// Reads as full only at 100, which the clamp in DolulukOrani reaches whenever AktifOyuncu
        /// is at or above a positive MaksOyuncu, for example 9 of 8.
        /// </summary>
        public string ButonMetni { get { return DolulukOrani >= 100 ? "DOLU" : "KATIL"; } }

        #endregion

        #region Computed Properties

        public bool LanGoster { get { return _lanGoster; } set { _lanGoster = value; OnPropertyChanged("LanGoster"); } }

        /// <summary>
        /// A MaksOyuncu of zero or less is shown as 8, so 3 players with MaksOyuncu 0 read "3/8",
        /// while DolulukOrani returns 0 and the button stays "KATIL".
        /// </summary>
        public string OyuncuSayisiMetni { get { return string.Format("{0}/{1}", AktifOyuncu, MaksOyuncu > 0 ? MaksOyuncu : 8); } }
        /// <summary>
        /// A MaksOyuncu of zero or less returns 0, which avoids dividing by zero. Otherwise the
        /// percentage is clamped to 0..100: 6 of 8 gives 75, which DurumRenkHex shows as amber, and
        /// 10 of 8 gives 125, clamped to 100.
        /// </summary>
        public double DolulukOrani { get { if (MaksOyuncu <= 0) return 0; double oran = (double)AktifOyuncu / MaksOyuncu * 100; return Math.Min(100, Math.Max(0, oran)); } }

        #endregion

        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            // Copying the delegate to a local keeps it from becoming null between the check and
            // the call if the last handler unsubscribes in between.
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #endregion
    }
}
