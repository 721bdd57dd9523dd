/*
 * Tests the launcher's migration helpers in LauncherGoc on a throwaway temp tree. They cover
 * choosing the game folder and renaming an old-named game to the manifest's exe. They also cover
 * deleting leftovers of the old name, moving an old install to a new place, and deleting a folder
 * without following links. The name rules for old executables, old-branded shortcuts and user
 * files are checked too. Files are zero-filled to a chosen length because the rename merge
 * compares sizes.
 */
using System;
using System.IO;
using Cylalin.Launcher;
using Xunit;

namespace Cylalin.Tests
{
    public class LauncherTestleri : IDisposable
    {
        readonly string kok = Path.Combine(Path.GetTempPath(), "cylalin-launcher-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            try { Directory.Delete(kok, true); } catch { }
        }

        string Yaz(string rel, int boy = 1)
        {
            // Parent folders are created as needed, and the full path is returned so a test can
            // overwrite the content.
            string yol = Path.Combine(kok, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(yol));
            File.WriteAllBytes(yol, new byte[boy]);
            return yol;
        }

        bool Var(string rel)
        {
            // Either a file or a directory counts as present.
            return File.Exists(Path.Combine(kok, rel)) || Directory.Exists(Path.Combine(kok, rel));
        }

        [Fact]
        public void OyunKlasoru_KayitliYoluYalnizOyunBurdaYokkenKullanir()
        {
            string kur = Path.Combine(kok, "kurulum");
            string oyun = Path.Combine(kur, "Oyun");
            Directory.CreateDirectory(kur);
            // With no saved path and no game anywhere, the default is the install's Oyun
            // subfolder.
            Assert.Equal(oyun, LauncherGoc.OyunKlasoru(kur));

            Yaz("baska/Oyun/ALAZ.exe");
            string baska = Path.Combine(kok, "baska", "Oyun");
            // A path saved in OyunKlasoruDosyasi, trailing newline included, is used while the
            // default folder holds no game.
            File.WriteAllText(Path.Combine(kur, LauncherGoc.OyunKlasoruDosyasi), baska + "\n");
            Assert.Equal(baska, LauncherGoc.OyunKlasoru(kur));

            // A .yama folder alone makes the default count as a game, and then the default wins
            // over the saved path.
            Directory.CreateDirectory(Path.Combine(oyun, ".yama"));
            Assert.True(LauncherGoc.OyunVar(oyun));
            Assert.Equal(oyun, LauncherGoc.OyunKlasoru(kur));
        }

        [Fact]
        public void OyunAdiniDegistir_EskiAdliOyunuTasirVeBirlestirir()
        {
            // tasima: exe, _Data ve index kayitlari yeni ada gecer
            Yaz("a/CylalinRPG.exe");
            Yaz("a/CylalinRPG_Data/x.dat");
            // Index lines are pipe-separated with the relative path first, and only that path
            // field is expected to change.
            File.WriteAllText(Yaz("a/.yama/index.txt"), "CylalinRPG.exe|1|2|h1\nCylalinRPG_Data/x.dat|1|2|h2\n");
            string a = Path.Combine(kok, "a");
            // With a null size lookup, the whole old exe and _Data folder are moved.
            Assert.NotNull(LauncherGoc.OyunAdiniDegistir(a, "ALAZ.exe", null));
            Assert.True(Var("a/ALAZ.exe") && Var("a/ALAZ_Data/x.dat"));
            Assert.False(Var("a/CylalinRPG.exe") || Var("a/CylalinRPG_Data"));
            Assert.Equal(new[] { "ALAZ.exe|1|2|h1", "ALAZ_Data/x.dat|1|2|h2" }, File.ReadAllLines(Path.Combine(kok, "a/.yama/index.txt")));

            // birlestirme: eksik dosya tasinir, boyu yamaya uymayan eskisiyle degisir
            Yaz("b/CylalinRPG_Data/eksik.dat", 5);
            Yaz("b/CylalinRPG_Data/alt/bozuk.dat", 10);
            Yaz("b/CylalinRPG_Data/iyi.dat", 3);
            Yaz("b/ALAZ_Data/alt/bozuk.dat", 4);
            Yaz("b/ALAZ_Data/iyi.dat", 7);
            string rapor = LauncherGoc.OyunAdiniDegistir(Path.Combine(kok, "b"), "ALAZ.exe",
                rel => rel == "ALAZ_Data/alt/bozuk.dat" ? 10 : rel == "ALAZ_Data/iyi.dat" ? 7 : -1);
            // eksik.dat is missing under the new name, so it is moved. The new 4-byte bozuk.dat
            // does not match 10, so the old 10-byte copy replaces it. iyi.dat already matches 7
            // and stays.
            Assert.Contains("1 dosya tasindi, 1 bozuk", rapor);
            Assert.Equal(5, new FileInfo(Path.Combine(kok, "b/ALAZ_Data/eksik.dat")).Length);
            Assert.Equal(10, new FileInfo(Path.Combine(kok, "b/ALAZ_Data/alt/bozuk.dat")).Length);
            Assert.Equal(7, new FileInfo(Path.Combine(kok, "b/ALAZ_Data/iyi.dat")).Length);

            // An exe name with a path part, a non-.exe extension, or the old name itself is
            // refused with null.
            foreach (string exe in new[] { "../x.exe", "a/b.exe", "ALAZ.bat", "CylalinRPG.exe" })
                Assert.Null(LauncherGoc.OyunAdiniDegistir(a, exe, null));
        }

        [Fact]
        public void EskiOyunKalintisiniSil_YeniExeVarVeYamaEskiAdiTutmuyorsaSiler()
        {
            string oyun = Path.Combine(kok, "Oyun");
            Yaz("Oyun/ALAZ.exe");
            Yaz("Oyun/CylalinRPG.exe");
            Yaz("Oyun/CylalinRPG_Data/x.dat");
            // Nothing is deleted while the manifest still lists a file under the old _Data folder,
            // or when the manifest's exe is absent from disk.
            Assert.Null(LauncherGoc.EskiOyunKalintisiniSil(oyun, "ALAZ.exe", new[] { "ALAZ.exe", "CylalinRPG_Data/x.dat" }));
            Assert.Null(LauncherGoc.EskiOyunKalintisiniSil(oyun, "YENI.exe", new[] { "YENI.exe" }));
            Assert.True(Var("Oyun/CylalinRPG.exe") && Var("Oyun/CylalinRPG_Data/x.dat"));

            // Once the manifest lists only ALAZ.exe, the old exe and its _Data folder are removed
            // and the new exe stays.
            Assert.NotNull(LauncherGoc.EskiOyunKalintisiniSil(oyun, "ALAZ.exe", new[] { "ALAZ.exe" }));
            Assert.False(Var("Oyun/CylalinRPG.exe") || Var("Oyun/CylalinRPG_Data"));
            Assert.True(Var("Oyun/ALAZ.exe"));
        }

        [Fact]
        public void EskiKurulumuTasi_OyunuTasirKullaniciDosyalariniKopyalarEskiyiSiler()
        {
            string eski = Path.Combine(kok, "eski"), yeni = Path.Combine(kok, "yeni");
            Yaz("eski/launcher_ayar.txt");
            Yaz("eski/Oyun/ALAZ.exe");
            Yaz("eski/kayit.sav");
            Yaz("eski/kurulum_log.txt");
            Yaz("eski/ALAZ Launcher.lnk");
            Yaz("eski/alt/dosya.txt");
            string calisan = Yaz("eski/Launcher.exe");

            // Settings, the game and the save reach the new place, but the running launcher, the
            // install log and the shortcut do not. The old folder keeps only the running launcher,
            // and the report says it will be finished on the next start.
            string rapor = LauncherGoc.EskiKurulumuTasi(eski, yeni, true, true, calisan);
            Assert.True(Var("yeni/launcher_ayar.txt") && Var("yeni/Oyun/ALAZ.exe") && Var("yeni/kayit.sav"));
            Assert.False(Var("yeni/Launcher.exe") || Var("yeni/kurulum_log.txt") || Var("yeni/ALAZ Launcher.lnk"));
            Assert.Equal(new[] { calisan }, Directory.GetFileSystemEntries(eski));
            Assert.Contains("sonraki acilista", rapor);

            // With the running launcher now inside the new folder, the old folder is removed
            // entirely.
            LauncherGoc.EskiKurulumuTasi(eski, yeni, false, true, Path.Combine(yeni, "Launcher.exe"));
            Assert.False(Var("eski"));

            // yeni yerde oyun olmayan dolu bir Oyun var: eski yerinde kullanilir, hicbir sey silinmez
            Yaz("eski2/Oyun/ALAZ.exe");
            Yaz("eski2/kayit.sav");
            Yaz("yeni2/Oyun/not.txt");
            string yeni2 = Path.Combine(kok, "yeni2");
            // The new place already has an Oyun folder without a game. So the old game stays where
            // it is and is recorded as the game folder, and nothing in the old install is deleted.
            LauncherGoc.EskiKurulumuTasi(Path.Combine(kok, "eski2"), yeni2, true, true, null);
            Assert.Equal(Path.Combine(kok, "eski2", "Oyun"), LauncherGoc.OyunKlasoru(yeni2));
            Assert.True(Var("eski2/Oyun/ALAZ.exe") && Var("eski2/kayit.sav"));
        }

        [Fact]
        public void GuvenliSil_BaglantininHedefineDokunmaz()
        {
            Yaz("hedef/korunan.txt");
            Yaz("silinecek/a.txt");
            // The folder to delete holds a symbolic link to a folder that must survive.
            Directory.CreateSymbolicLink(Path.Combine(kok, "silinecek", "baglanti"), Path.Combine(kok, "hedef"));
            LauncherGoc.GuvenliSil(Path.Combine(kok, "silinecek"));
            Assert.False(Var("silinecek"));
            Assert.True(Var("hedef/korunan.txt"));
        }

        [Fact]
        public void AdKurallari()
        {
            // Only the old exe name qualifies for an in-place rename; the new name and a non-exe
            // do not.
            Assert.True(LauncherGoc.YerindeAdDegisimi("CylalinRPG.exe"));
            Assert.False(LauncherGoc.YerindeAdDegisimi("ALAZ.exe"));
            Assert.False(LauncherGoc.YerindeAdDegisimi("Cylalin.txt"));

            // Shortcuts with old branding are recognised, while the current brand's shortcut is
            // not.
            Assert.True(LauncherGoc.EskiMarkaliKisayol("Cylalin RPG.lnk"));
            Assert.True(LauncherGoc.EskiMarkaliKisayol("FENDETO.lnk"));
            Assert.False(LauncherGoc.EskiMarkaliKisayol("ALAZ.lnk"));

            Assert.True(LauncherGoc.KullaniciDosyasi("kayit.sav"));
            // Empty names, executables in any letter case, .eskiN and .yeni leftovers, shortcuts
            // and the launcher's own files are not user files.
            foreach (string ad in new[] { "", "a.EXE", "a.exe.eski1", "b.yeni", "c.lnk", "kurulum_log.txt", "launcher_ayarlar.txt", "oyun_klasoru.txt" })
                Assert.False(LauncherGoc.KullaniciDosyasi(ad), ad);
        }
    }
}
