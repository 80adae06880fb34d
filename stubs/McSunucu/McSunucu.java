// STAND-IN: bir Minecraft sunucusunun yerine geçer (Minecraft burada yeniden yazılmaz). Yalnız istemcinin
// kullandığı kadarını yapar: çalışma klasöründeki server.properties'i okur (server-port, motd, max-players),
// 127.0.0.1'de o portu dinler, status protokolüne (el sıkışma → status isteği → JSON, ping → pong) cevap verir,
// giriş (login) isteğini kısa bir sebep ile reddeder. Öldürülene kadar çalışır.
// Derle: stubs/McSunucu/derle.sh  →  java -jar McSunucu.jar (Sunucu Kur onu paper.jar olarak çalıştırır)
import java.io.*;
import java.net.*;
import java.nio.charset.StandardCharsets;
import java.nio.file.*;
import java.util.Properties;
import java.util.concurrent.atomic.AtomicInteger;

public class McSunucu {
    static final AtomicInteger acikBaglanti = new AtomicInteger();
    static String motd = "A Minecraft Server";
    static int maksOyuncu = 20;

    public static void main(String[] args) throws IOException {
        Properties ozellikler = new Properties();
        Path dosya = Paths.get("server.properties");
        if (Files.exists(dosya)) {
            try (Reader r = Files.newBufferedReader(dosya, StandardCharsets.UTF_8)) { ozellikler.load(r); }
        }
        int port = sayi(ozellikler.getProperty("server-port"), 25565);
        motd = ozellikler.getProperty("motd", motd);
        maksOyuncu = sayi(ozellikler.getProperty("max-players"), maksOyuncu);

        try (ServerSocket dinleyici = new ServerSocket(port, 50, InetAddress.getLoopbackAddress())) {
            System.out.println("McSunucu stand-in: 127.0.0.1:" + port + " (" + motd + ")");
            while (true) {
                Socket s = dinleyici.accept();
                new Thread(() -> baglantiIsle(s)).start();
            }
        }
    }

    static int sayi(String metin, int varsayilan) {
        try { return Integer.parseInt(metin.trim()); } catch (Exception e) { return varsayilan; }
    }

    static void baglantiIsle(Socket s) {
        acikBaglanti.incrementAndGet();
        try (Socket soket = s) {
            DataInputStream giris = new DataInputStream(new BufferedInputStream(soket.getInputStream()));
            OutputStream cikis = soket.getOutputStream();
            // El sıkışma: [uzunluk][0x00][protokol][host][port][sonraki durum]
            DataInputStream paket = paketOku(giris);
            if (varintOku(paket) != 0) return;
            int protokol = varintOku(paket);
            paket.skipBytes(varintOku(paket) + 2); // host + port
            int sonraki = varintOku(paket);
            if (sonraki == 2) {
                paketYaz(cikis, 0x00, metinBaytlari("{\"text\":\"Bu bir Minecraft sunucusu yerine geçen stand-in; oyuna girilemez.\"}"));
                return;
            }
            while (true) {
                paket = paketOku(giris);
                int id = varintOku(paket);
                if (id == 0x00) {
                    String json = "{\"version\":{\"name\":\"McSunucu stand-in\",\"protocol\":" + protokol + "},"
                        + "\"players\":{\"max\":" + maksOyuncu + ",\"online\":" + (acikBaglanti.get() - 1) + "},"
                        + "\"description\":{\"text\":\"" + motd.replace("\\", "\\\\").replace("\"", "\\\"") + "\"}}";
                    paketYaz(cikis, 0x00, metinBaytlari(json));
                } else if (id == 0x01) {
                    byte[] yuk = new byte[8];
                    paket.readFully(yuk);
                    paketYaz(cikis, 0x01, yuk);
                    return;
                }
            }
        } catch (IOException e) {
            // bağlantı kapandı
        } finally {
            acikBaglanti.decrementAndGet();
        }
    }

    static DataInputStream paketOku(DataInputStream giris) throws IOException {
        byte[] govde = new byte[varintOku(giris)];
        giris.readFully(govde);
        return new DataInputStream(new ByteArrayInputStream(govde));
    }

    static int varintOku(DataInputStream giris) throws IOException {
        int sonuc = 0;
        for (int kayma = 0; kayma < 35; kayma += 7) {
            int b = giris.readUnsignedByte();
            sonuc |= (b & 0x7F) << kayma;
            if ((b & 0x80) == 0) return sonuc;
        }
        throw new IOException("varint çok uzun");
    }

    static void varintYaz(ByteArrayOutputStream s, int deger) {
        do {
            int b = deger & 0x7F;
            deger >>>= 7;
            s.write(deger != 0 ? b | 0x80 : b);
        } while (deger != 0);
    }

    static byte[] metinBaytlari(String metin) {
        byte[] b = metin.getBytes(StandardCharsets.UTF_8);
        ByteArrayOutputStream s = new ByteArrayOutputStream();
        varintYaz(s, b.length);
        s.write(b, 0, b.length);
        return s.toByteArray();
    }

    static void paketYaz(OutputStream cikis, int id, byte[] govde) throws IOException {
        ByteArrayOutputStream icerik = new ByteArrayOutputStream();
        varintYaz(icerik, id);
        icerik.write(govde, 0, govde.length);
        ByteArrayOutputStream paket = new ByteArrayOutputStream();
        varintYaz(paket, icerik.size());
        icerik.writeTo(paket);
        cikis.write(paket.toByteArray());
        cikis.flush();
    }
}
