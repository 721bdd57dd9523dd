/*
 * Integration tests for Updater against a local SurumSunucusu. Each test publishes a source folder
 * as a version, installs or updates a separate game folder, and compares the files byte for byte.
 * The server's Sunulan counter measures the bytes downloaded. The tests use it to check that only
 * changed chunks are fetched and that an up-to-date folder fetches nothing. Each instance owns a
 * unique temp root, which Dispose deletes.
 */
using System;
using System.IO;
using System.Linq;
using Cylalin.Patch;
using Xunit;

namespace Cylalin.Tests
{
    public class GuncelleyiciTestleri : IDisposable
    {
        readonly SurumSunucusu sunucu = new SurumSunucusu();
        readonly string kok = Path.Combine(Path.GetTempPath(), "cylalin-test-" + Guid.NewGuid().ToString("N"));
        string Kaynak { get { return Path.Combine(kok, "kaynak"); } }
        string Oyun { get { return Path.Combine(kok, "oyun"); } }

        public void Dispose()
        {
            sunucu.Dispose();
            // Cleanup errors are ignored, so a file still held open does not fail the test.
            try { Directory.Delete(kok, true); } catch { }
        }

        void Yaz(string rel, int boy, int tohum)
        {
            // Seeded data means the same (boy, tohum) pair always rebuilds identical content.
            string yol = Path.Combine(Kaynak, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(yol));
            File.WriteAllBytes(yol, CekirdekTestleri.RastgeleVeri(boy, tohum));
        }

        // ilk surum: kucuk exe, 4 MB'lik veri, bos dosya
        Manifest IlkSurum()
        {
            Yaz("ALAZ.exe", 1000, 1);
            Yaz("ALAZ_Data/büyük veri.bin", 4 * 1024 * 1024, 2);
            Yaz("bos.txt", 0, 3);
            // Version 1 has no previous manifest, so every chunk goes into the single v1 pack.
            return sunucu.Yayinla(Kaynak, 1, "v1", null);
        }

        Updater Guncelleyici()
        {
            // A null callback means no progress reporting.
            return new Updater(Oyun, sunucu.Adres + "/", null);
        }

        void AyniOlmali(Manifest m)
        {
            foreach (FileEntry f in m.Files)
                Assert.Equal(File.ReadAllBytes(Path.Combine(Kaynak, f.Path)), File.ReadAllBytes(Path.Combine(Oyun, f.Path)));
        }

        [Fact]
        public void Run_BosKlasoreTumDosyalariKurar()
        {
            Manifest m = IlkSurum();
            Guncelleyici().Run(m);
            AyniOlmali(m);
            // A run records the installed version in .yama/surum.txt and one line per manifest
            // file in .yama/index.txt.
            Assert.Equal("1", File.ReadAllText(Path.Combine(Oyun, ".yama", "surum.txt")));
            Assert.Equal(m.Files.Count, File.ReadAllLines(Path.Combine(Oyun, ".yama", "index.txt")).Length);
        }

        [Fact]
        public void Run_YalnizDegisenParcalariIndirir()
        {
            Manifest m1 = IlkSurum();
            Guncelleyici().Run(m1);

            string buyuk = Path.Combine(Kaynak, "ALAZ_Data", "büyük veri.bin");
            byte[] b = File.ReadAllBytes(buyuk);
            // Eight bytes change in the middle of the 4 MB file and a new 50000-byte file is
            // added, so v2 needs only a few new chunks.
            for (int i = 0; i < 8; i++) b[b.Length / 2 + i] ^= 0x5A;
            File.WriteAllBytes(buyuk, b);
            Yaz("ALAZ_Data/yeni.bin", 50000, 4);
            Manifest m2 = sunucu.Yayinla(Kaynak, 2, "v2", m1);
            // v2 keeps v1's pack and adds one pack that holds only the chunks v1 lacked.
            Assert.Equal(2, m2.Packs.Count);

            sunucu.Sunulan = 0;
            Guncelleyici().Run(m2);
            AyniOlmali(m2);
            Assert.Equal("2", File.ReadAllText(Path.Combine(Oyun, ".yama", "surum.txt")));
            // At least one byte and at most a quarter of all pack bytes may be served; downloading
            // every pack in full would exceed that.
            Assert.InRange(sunucu.Sunulan, 1, m2.Packs.Sum(p => p.Size) / 4);

            sunucu.Sunulan = 0;
            Guncelleyici().Run(m2);
            // A second run on an up-to-date folder must download nothing.
            Assert.Equal(0, sunucu.Sunulan);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Run_DiskteBozulanDosyayiOnarir(bool araligiYokSay)
        {
            Manifest m = IlkSurum();
            Guncelleyici().Run(m);
            string yol = Path.Combine(Oyun, "ALAZ_Data", "büyük veri.bin");
            using (FileStream fs = new FileStream(yol, FileMode.Open, FileAccess.Write))
            {
                // Sixteen zero bytes overwrite the middle, so the file length stays unchanged.
                fs.Position = fs.Length / 2;
                fs.Write(new byte[16], 0, 16);
            }
            // With the length unchanged, the file now differs from what the install left only in
            // content and a later modification time.
            File.SetLastWriteTimeUtc(yol, DateTime.UtcNow.AddMinutes(1));

            // With AraligiYokSay the server ignores Range and sends the whole pack with 200, yet
            // the file must still be repaired.
            sunucu.AraligiYokSay = araligiYokSay;
            sunucu.Sunulan = 0;
            Guncelleyici().Run(m);
            AyniOlmali(m);
            // aralik destekleniyorsa yalniz bozuk parca gelir
            if (!araligiYokSay) Assert.InRange(sunucu.Sunulan, 1, m.Packs[0].Size / 4);
        }

        [Fact]
        public void FetchManifest_ImzasiTutmayanVeImzasizSurumuReddeder()
        {
            IlkSurum();
            string gizli, acik;
            YamaImza.YeniAnahtar(out gizli, out acik);
            string liste = Path.Combine(sunucu.Klasor, "latest", "download", "manifest.txt");
            // The manifest is signed with a fresh key that the launcher does not embed, so
            // verification must fail.
            File.WriteAllText(liste + ".sig", YamaImza.Imzala(File.ReadAllText(liste), gizli));
            Exception e = Assert.ThrowsAny<Exception>(() => Updater.FetchManifest(sunucu.Adres));
            Assert.Contains("doğrulanamadı", e.Message);

            File.Delete(liste + ".sig");
            // Without any .sig file, the manifest must be refused rather than accepted unsigned.
            e = Assert.ThrowsAny<Exception>(() => Updater.FetchManifest(sunucu.Adres));
            Assert.Contains("indirilemedi", e.Message);
        }

        [Fact]
        public void Run_GecersizYolVeBozukPaketteHicDosyaKurmaz()
        {
            Manifest m = IlkSurum();
            // A text round trip gives an independent copy whose first path can be changed without
            // touching m.
            Manifest kacak = Manifest.Parse(m.Write());
            kacak.Files[0].Path = "../kacak.exe";
            // A path that climbs out of the game folder must be rejected, and nothing may appear
            // in the folder above it.
            Exception e = Assert.ThrowsAny<Exception>(() => Guncelleyici().Run(kacak));
            Assert.Contains("geçersiz dosya yolu", e.Message);
            Assert.False(File.Exists(Path.Combine(kok, "kacak.exe")));

            string paket = Path.Combine(sunucu.Klasor, "download", "v1", m.Packs[0].Name);
            byte[] b = File.ReadAllBytes(paket);
            // Flipping every 1000th byte of the v1 pack corrupts its chunks.
            for (int i = 0; i < b.Length; i += 1000) b[i] ^= 0xFF;
            File.WriteAllBytes(paket, b);
            Assert.ThrowsAny<Exception>(() => Guncelleyici().Run(m));
            // After a failed run, no file from the manifest may exist in the game folder.
            foreach (FileEntry f in m.Files)
                Assert.False(File.Exists(Path.Combine(Oyun, f.Path)), f.Path);
        }
    }
}
