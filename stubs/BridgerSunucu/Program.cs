// STAND-IN: Bridger merkez sunucusunun yerine geçen küçük bir ASP.NET Core uygulaması (gerçeği elde edilemez).
// İstemcinin (src/MainWindow.xaml.cs) gönderdiği ve okuduğu kadarını yapar: hesaplar, oda listesi, "/" üzerinde
// WebSocket ters tünel, sunucu/plugin/Java kataloğu (bir klasörden). Durum bellekte; abonelik yok (her hesap
// ücretsiz plandadır, istemci kendi plan sınırlarını uygular).
// Başlat: dotnet run --project stubs/BridgerSunucu -- --urls http://127.0.0.1:8080 [--katalog <klasör>]
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);
if (string.IsNullOrEmpty(builder.Configuration["urls"])) builder.WebHost.UseUrls("http://127.0.0.1:8080");
var app = builder.Build();
string katalog = Path.GetFullPath(builder.Configuration["katalog"] ?? Path.Combine(Durum.KaynakKlasoru(), "..", "katalog"));
var durum = new Durum();
app.UseWebSockets();

// ---------- Hesaplar ----------

app.MapPost("/api/hesap/kayit", async (HttpRequest istek) =>
{
    var d = await Durum.GovdeOkuAsync(istek);
    string ad = Durum.Metin(d, "kullanici"), sifre = Durum.Metin(d, "sifre");
    if (ad == "" || sifre == "") return Results.Json(new { error = "Kullanıcı adı ve şifre gerekli." });
    lock (durum)
    {
        if (durum.Hesaplar.ContainsKey(ad)) return Results.Json(new { error = "Bu kullanıcı adı alınmış." });
        durum.Hesaplar[ad] = new Hesap { Kullanici = ad, SifreOzeti = Durum.Ozet(ad, sifre), OyuncuAdi = Durum.Metin(d, "oyuncuAdi") };
        return Results.Json(new { ok = true, token = durum.TokenVer(ad) });
    }
});

app.MapPost("/api/hesap/giris", async (HttpRequest istek) =>
{
    var d = await Durum.GovdeOkuAsync(istek);
    string ad = Durum.Metin(d, "kullanici");
    lock (durum)
    {
        if (!durum.Hesaplar.TryGetValue(ad, out Hesap h) || h.SifreOzeti != Durum.Ozet(ad, Durum.Metin(d, "sifre")))
            return Results.Json(new { error = "Kullanıcı adı veya şifre yanlış." });
        return Results.Json(new { ok = true, token = durum.TokenVer(ad) });
    }
});

app.MapPost("/api/hesap/hatirla-olustur", (HttpRequest istek) =>
{
    Hesap h = durum.Oturum(istek);
    if (h == null) return Durum.Yetkisiz();
    lock (durum) return Results.Json(new { rememberToken = durum.HatirlamaVer(h.Kullanici) });
});

app.MapPost("/api/hesap/hatirla-giris", async (HttpRequest istek) =>
{
    var d = await Durum.GovdeOkuAsync(istek);
    lock (durum)
    {
        if (!durum.Hatirlamalar.Remove(Durum.Metin(d, "rememberToken"), out string ad) || !durum.Hesaplar.ContainsKey(ad))
            return Results.Json(new { error = "Hatırlama anahtarı geçersiz." });
        return Results.Json(new { ok = true, token = durum.TokenVer(ad), rememberToken = durum.HatirlamaVer(ad) });
    }
});

app.MapGet("/api/hesap/ben", (HttpRequest istek) =>
{
    Hesap h = durum.Oturum(istek);
    return h == null ? Durum.Yetkisiz() : Results.Json(new { kullanici = h.Kullanici, oyuncuAdi = h.OyuncuAdi });
});

app.MapPost("/api/hesap/oyuncu-adi", async (HttpRequest istek) =>
{
    Hesap h = durum.Oturum(istek);
    if (h == null) return Durum.Yetkisiz();
    h.OyuncuAdi = Durum.Metin(await Durum.GovdeOkuAsync(istek), "oyuncuAdi");
    return Results.Json(new { ok = true });
});

app.MapPut("/api/hesap/durum", async (HttpRequest istek) =>
{
    Hesap h = durum.Oturum(istek);
    if (h == null) return Durum.Yetkisiz();
    var d = await Durum.GovdeOkuAsync(istek);
    if (d.TryGetValue("profil", out JsonElement p)) h.Profil = p.Clone();
    if (d.TryGetValue("servers", out JsonElement s)) h.Servers = s.Clone();
    if (d.TryGetValue("localworld", out JsonElement l)) h.Localworld = l.Clone();
    return Results.Json(new { ok = true });
});

app.MapGet("/api/hesap/durum", (HttpRequest istek) =>
{
    Hesap h = durum.Oturum(istek);
    return h == null ? Durum.Yetkisiz() : Results.Json(new { oyuncuAdi = h.OyuncuAdi, profil = h.Profil, servers = h.Servers, localworld = h.Localworld });
});

app.MapDelete("/api/hesap/sil", async (HttpRequest istek) =>
{
    Hesap h = durum.Oturum(istek);
    if (h == null) return Durum.Yetkisiz();
    lock (durum)
    {
        durum.Hesaplar.Remove(h.Kullanici);
        foreach (var t in durum.Tokenler.Where(t => t.Value == h.Kullanici).ToList()) durum.Tokenler.Remove(t.Key);
        foreach (var t in durum.Hatirlamalar.Where(t => t.Value == h.Kullanici).ToList()) durum.Hatirlamalar.Remove(t.Key);
    }
    foreach (Oda oda in durum.OdaListesi().Where(o => o.Sahip == h.Kullanici))
    {
        await oda.Baglanti.MetinGonderAsync(new { type = "ODA_KAPATILDI", mesaj = "Hesap silindi, odan kapatıldı." });
        durum.OdayiKapat(oda);
        await oda.Baglanti.KapatAsync();
    }
    return Results.Json(new { ok = true });
});

app.MapPost("/api/hesap/katilim-bildirimi", async (HttpRequest istek) =>
{
    Hesap h = durum.Oturum(istek);
    if (h == null) return Durum.Yetkisiz();
    h.Hwid = Durum.Metin(await Durum.GovdeOkuAsync(istek), "hwid");
    h.HwidBitis = DateTime.UtcNow.AddMinutes(3);
    return Results.Json(new { ok = true });
});

// ---------- Odalar ----------

app.MapGet("/api/rooms", () =>
{
    var odalar = durum.OdaListesi();
    foreach (Baglanti b in odalar.Select(o => o.Baglanti).Distinct()) _ = b.MetinGonderAsync(new { type = "DURUM_SOR" });
    return Results.Json(odalar.Select(o => new { id = o.Id, odaAdi = o.OdaAdi, kurucu = o.Kurucu, kategori = o.Kategori, aktifOyuncu = o.AktifOyuncu, maksOyuncu = o.MaksOyuncu, surum = o.Surum, maskeliIp = o.MaskeliIp }));
});

app.Map("/", async (HttpContext ctx) =>
{
    if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
    var bag = new Baglanti(await ctx.WebSockets.AcceptWebSocketAsync());
    try
    {
        while (true)
        {
            var (tip, yuk) = await bag.OkuAsync();
            if (yuk == null) break;
            if (tip == WebSocketMessageType.Binary) await durum.TunelVerisiAsync(bag, yuk);
            else await durum.MetinIsleAsync(bag, JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(yuk), ctx.Request.Host.Host);
        }
    }
    catch { }
    foreach (Oda oda in bag.Odalar) durum.OdayiKapat(oda);
    bag.Soket.Abort();
});

// ---------- Katalog ----------

app.MapGet("/api/versions", () => Results.Json(Durum.Dosyalar(Path.Combine(katalog, "serverjar"), "*.jar").Select(f => new { mc = Path.GetFileNameWithoutExtension(f) })));
app.MapGet("/api/serverjar/{mc}", (string mc) => Results.Json(new { var = File.Exists(Path.Combine(katalog, "serverjar", Path.GetFileName(mc) + ".jar")) }));
app.MapGet("/download/serverjar/{mc}", (string mc) => Durum.DosyaVer(Path.Combine(katalog, "serverjar", Path.GetFileName(mc) + ".jar")));
app.MapGet("/api/paketler", () =>
{
    string yol = Path.Combine(katalog, "paketler.json");
    return File.Exists(yol) ? Results.Text(File.ReadAllText(yol), "application/json") : Results.Json(new object[0]);
});
app.MapGet("/api/plugins/ozet", () => Results.Json(Durum.Klasorler(Path.Combine(katalog, "plugins"))
    .ToDictionary(k => Path.GetFileName(k), k => Directory.GetFiles(k, "*.jar").Length)));
app.MapGet("/api/plugins/{mc}", (string mc) => Results.Json(Durum.Dosyalar(Path.Combine(katalog, "plugins", Path.GetFileName(mc)), "*.jar").Select(f => new { name = f })));
app.MapGet("/download/plugins/{mc}/{ad}", (string mc, string ad) => Durum.DosyaVer(Path.Combine(katalog, "plugins", Path.GetFileName(mc), Path.GetFileName(ad))));
app.MapGet("/api/java", () => Results.Json(Durum.Dosyalar(Path.Combine(katalog, "java"), "*.zip").Select(f => new { name = f })));
app.MapGet("/download/java/{ad}", (string ad) => Durum.DosyaVer(Path.Combine(katalog, "java", Path.GetFileName(ad))));

Console.WriteLine("Bridger stand-in, katalog: " + katalog);
app.Run();

sealed class Hesap
{
    public string Kullanici, SifreOzeti, OyuncuAdi, Hwid;
    public DateTime HwidBitis;
    public object Profil, Servers, Localworld;
}

// Bir oda: sahibinin WebSocket bağlantısı ve oyuncuların bağlandığı loopback portu
sealed class Oda
{
    public string Id, OdaAdi, Kurucu, Kategori, Surum, MaskeliIp, Sahip;
    public int AktifOyuncu, MaksOyuncu;
    public Baglanti Baglanti;
    public TcpListener Dinleyici;
    public readonly Dictionary<string, TcpClient> Tuneller = new Dictionary<string, TcpClient>();
}

// Bir WebSocket bağlantısı; yazmalar tek tek (bir seferde bir çerçeve)
sealed class Baglanti
{
    public readonly WebSocket Soket;
    public readonly List<Oda> Odalar = new List<Oda>();
    private readonly SemaphoreSlim _yazmaKilidi = new SemaphoreSlim(1, 1);
    private readonly CancellationTokenSource _iptal = new CancellationTokenSource();
    public Baglanti(WebSocket soket) { Soket = soket; }

    public async Task<(WebSocketMessageType, byte[])> OkuAsync()
    {
        var ms = new MemoryStream();
        byte[] tampon = new byte[16384];
        while (true)
        {
            WebSocketReceiveResult r = await Soket.ReceiveAsync(tampon, _iptal.Token);
            if (r.MessageType == WebSocketMessageType.Close) return (r.MessageType, null);
            ms.Write(tampon, 0, r.Count);
            if (r.EndOfMessage) return (r.MessageType, ms.ToArray());
        }
    }

    public async Task GonderAsync(byte[] veri, WebSocketMessageType tip)
    {
        await _yazmaKilidi.WaitAsync();
        try { await Soket.SendAsync(veri, tip, true, CancellationToken.None); }
        catch { }
        finally { _yazmaKilidi.Release(); }
    }

    public Task MetinGonderAsync(object paket) => GonderAsync(JsonSerializer.SerializeToUtf8Bytes(paket), WebSocketMessageType.Text);

    // Kapanış çerçevesini gönder; istemci okusun diye okuma döngüsü biraz sonra biter
    public async Task KapatAsync()
    {
        await _yazmaKilidi.WaitAsync();
        try { await Soket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "oda kapatildi", CancellationToken.None); }
        catch { }
        finally { _yazmaKilidi.Release(); }
        _iptal.CancelAfter(TimeSpan.FromSeconds(5));
    }
}

sealed class Durum
{
    public readonly Dictionary<string, Hesap> Hesaplar = new Dictionary<string, Hesap>();
    public readonly Dictionary<string, string> Tokenler = new Dictionary<string, string>();
    public readonly Dictionary<string, string> Hatirlamalar = new Dictionary<string, string>();
    private readonly List<Oda> _odalar = new List<Oda>();

    public static string KaynakKlasoru([CallerFilePath] string yol = "") => Path.GetDirectoryName(yol);
    public static string Ozet(string ad, string sifre) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(ad + ":" + sifre)));
    private static string YeniAnahtar() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
    public string TokenVer(string ad) { string t = YeniAnahtar(); Tokenler[t] = ad; return t; }
    public string HatirlamaVer(string ad) { string t = YeniAnahtar(); Hatirlamalar[t] = ad; return t; }
    public static IResult Yetkisiz() => Results.Json(new { error = "Oturum geçersiz, tekrar giriş yap." }, statusCode: 401);

    public static async Task<Dictionary<string, JsonElement>> GovdeOkuAsync(HttpRequest istek)
    {
        try { return await JsonSerializer.DeserializeAsync<Dictionary<string, JsonElement>>(istek.Body) ?? new Dictionary<string, JsonElement>(); }
        catch { return new Dictionary<string, JsonElement>(); }
    }

    public static string Metin(Dictionary<string, JsonElement> d, string anahtar)
    {
        if (d == null || !d.TryGetValue(anahtar, out JsonElement e)) return "";
        return e.ValueKind == JsonValueKind.String ? e.GetString().Trim() : e.ValueKind == JsonValueKind.Number ? e.GetRawText() : "";
    }

    public static int Sayi(Dictionary<string, JsonElement> d, string anahtar, int varsayilan) => int.TryParse(Metin(d, anahtar), out int n) ? n : varsayilan;

    // Authorization: Bearer <token> → hesap (yoksa null)
    public Hesap Oturum(HttpRequest istek)
    {
        string baslik = istek.Headers.Authorization.ToString();
        if (!baslik.StartsWith("Bearer ")) return null;
        lock (this) return Tokenler.TryGetValue(baslik.Substring(7).Trim(), out string ad) && Hesaplar.TryGetValue(ad, out Hesap h) ? h : null;
    }

    public List<Oda> OdaListesi() { lock (_odalar) return _odalar.ToList(); }

    public static IEnumerable<string> Dosyalar(string klasor, string desen) =>
        Directory.Exists(klasor) ? Directory.GetFiles(klasor, desen).Select(Path.GetFileName).OrderBy(f => f) : Enumerable.Empty<string>();
    public static IEnumerable<string> Klasorler(string klasor) => Directory.Exists(klasor) ? Directory.GetDirectories(klasor) : new string[0];
    public static IResult DosyaVer(string yol) => File.Exists(yol) ? Results.File(yol, "application/octet-stream") : Results.NotFound();

    public async Task MetinIsleAsync(Baglanti bag, Dictionary<string, JsonElement> d, string host)
    {
        string tip = Metin(d, "type").ToUpperInvariant();
        if (tip == "CREATE_ROOM")
        {
            string sahip;
            lock (this) sahip = Tokenler.TryGetValue(Metin(d, "hesapToken"), out string ad) && Hesaplar.ContainsKey(ad) ? ad : null;
            if (sahip == null) { await bag.MetinGonderAsync(new { type = "ROOM_ERROR", mesaj = "Oda açmak için giriş yapmalısın." }); return; }
            var oda = new Oda
            {
                Id = Guid.NewGuid().ToString("N").Substring(0, 8), Sahip = sahip, Baglanti = bag,
                OdaAdi = Metin(d, "odaAdi"), Kurucu = Metin(d, "kurucu"), Kategori = Metin(d, "kategori"), Surum = Metin(d, "surum"),
                AktifOyuncu = Sayi(d, "aktifOyuncu", 0), MaksOyuncu = Sayi(d, "maksOyuncu", 0),
                Dinleyici = new TcpListener(IPAddress.Loopback, 0)
            };
            oda.Dinleyici.Start();
            oda.MaskeliIp = host + ":" + ((IPEndPoint)oda.Dinleyici.LocalEndpoint).Port;
            lock (_odalar) _odalar.Add(oda);
            bag.Odalar.Add(oda);
            _ = OyunculariKabulEtAsync(oda);
            await bag.MetinGonderAsync(new { type = "ROOM_CREATED", id = oda.Id, maskeliIp = oda.MaskeliIp });
        }
        else if (tip == "JOIN_ROOM")
        {
            Oda oda = OdaListesi().FirstOrDefault(o => o.Id == Metin(d, "roomId"));
            if (oda == null) await bag.MetinGonderAsync(new { type = "JOIN_ERROR", mesaj = "Oda bulunamadı ya da kapandı." });
            else await bag.MetinGonderAsync(new { type = "JOIN_OK", maskeliIp = oda.MaskeliIp });
        }
        else if (tip == "DURUM_CEVAP")
        {
            foreach (Oda oda in bag.Odalar)
            {
                oda.AktifOyuncu = Sayi(d, "cevreici", oda.AktifOyuncu);
                oda.MaksOyuncu = Sayi(d, "maks", oda.MaksOyuncu);
            }
        }
        else if (tip == "TUNNEL_CLOSE")
        {
            foreach (Oda oda in bag.Odalar) OyuncuyuKapat(oda, Metin(d, "tunnelId"));
        }
    }

    // Sahibin ikili çerçevesi: [16 bayt tunnelId, sıfırla dolgulu][baytlar] → o oyuncuya
    public async Task TunelVerisiAsync(Baglanti bag, byte[] yuk)
    {
        if (yuk.Length <= 16) return;
        string id = Encoding.ASCII.GetString(yuk, 0, 16).TrimEnd('\0');
        foreach (Oda oda in bag.Odalar)
        {
            TcpClient oyuncu;
            lock (oda.Tuneller) oda.Tuneller.TryGetValue(id, out oyuncu);
            if (oyuncu == null) continue;
            try { await oyuncu.GetStream().WriteAsync(yuk, 16, yuk.Length - 16); }
            catch { OyuncuyuKapat(oda, id); }
        }
    }

    private async Task OyunculariKabulEtAsync(Oda oda)
    {
        while (true)
        {
            TcpClient oyuncu;
            try { oyuncu = await oda.Dinleyici.AcceptTcpClientAsync(); }
            catch { return; }
            string id = Guid.NewGuid().ToString("N").Substring(0, 16);
            lock (oda.Tuneller) oda.Tuneller[id] = oyuncu;
            _ = TuneliPompalaAsync(oda, id, oyuncu);
        }
    }

    // Oyuncunun baytlarını sahibe ikili çerçeve olarak ilet; oyuncu ayrılınca TUNNEL_CLOSE
    private async Task TuneliPompalaAsync(Oda oda, string id, TcpClient oyuncu)
    {
        await oda.Baglanti.MetinGonderAsync(new { type = "TUNNEL_OPEN", tunnelId = id });
        byte[] tampon = new byte[8192];
        try
        {
            NetworkStream akim = oyuncu.GetStream();
            while (true)
            {
                int n = await akim.ReadAsync(tampon, 0, tampon.Length);
                if (n <= 0) break;
                byte[] cerceve = new byte[16 + n];
                Encoding.ASCII.GetBytes(id, 0, id.Length, cerceve, 0);
                Buffer.BlockCopy(tampon, 0, cerceve, 16, n);
                await oda.Baglanti.GonderAsync(cerceve, WebSocketMessageType.Binary);
            }
        }
        catch { }
        if (OyuncuyuKapat(oda, id)) await oda.Baglanti.MetinGonderAsync(new { type = "TUNNEL_CLOSE", tunnelId = id });
    }

    private static bool OyuncuyuKapat(Oda oda, string id)
    {
        TcpClient oyuncu;
        lock (oda.Tuneller) { if (!oda.Tuneller.Remove(id, out oyuncu)) return false; }
        oyuncu.Close();
        return true;
    }

    public void OdayiKapat(Oda oda)
    {
        lock (_odalar) _odalar.Remove(oda);
        try { oda.Dinleyici.Stop(); } catch { }
        string[] idler;
        lock (oda.Tuneller) idler = oda.Tuneller.Keys.ToArray();
        foreach (string id in idler) OyuncuyuKapat(oda, id);
    }
}
