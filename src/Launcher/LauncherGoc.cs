/*
 * Helpers that move a game install from its old "CylalinRPG" naming and from an old launcher
 * folder to new ones, with no state beyond files on disk. OyunKlasoru picks the game folder:
 * root\Oyun, or a path saved in oyun_klasoru.txt, which EskiKurulumuTasi writes when a move fails
 * and deletes when it succeeds. OyunAdiniDegistir renames the exe and merges the _Data folder,
 * then IndexTasi rewrites matching paths in .yama\index.txt. EskiOyunKalintisiniSil removes
 * old-named leftovers only once the new exe exists. Deletion goes through GuvenliSil, which
 * removes reparse points without entering them.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

namespace Cylalin.Launcher
{
    public static class LauncherGoc
    {
        /// <summary>
        /// Used as a name and path prefix when matching, while "CylalinRPG.exe" and
        /// "CylalinRPG_Data" also appear as literals below.
        /// </summary>
        public const string EskiOyunAdi = "CylalinRPG";
        /// <summary>
        /// Stored in the launcher root and holds one folder path; KullaniciDosyasi excludes it so
        /// it is never copied as a user file.
        /// </summary>
        public const string OyunKlasoruDosyasi = "oyun_klasoru.txt";

        // Olasi bir oyun konumuna sahip mi (yaması/exe'si var mi)
        public static bool OyunVar(string dir)
        {
            // Any exception, such as one from a path read out of oyun_klasoru.txt, yields false
            // instead of propagating to callers like OyunKlasoru.
            try
            {
                return Directory.Exists(dir) && (Directory.Exists(Path.Combine(dir, ".yama")) || File.Exists(Path.Combine(dir, "CylalinRPG.exe")) || File.Exists(Path.Combine(dir, "ALAZ.exe")));
            }
            catch { return false; }
        }

        /// <summary>
        /// Both paths are made absolute and stripped of trailing separators, then compared
        /// case-insensitively, so "C:\A\" matches "c:\a"; a path that cannot be resolved counts as
        /// different.
        /// </summary>
        static bool AyniYol(string a, string b)
        {
            try { return string.Equals(Path.GetFullPath(a).TrimEnd('\\', '/'), Path.GetFullPath(b).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase); }
            catch { return false; }
        }

        // Oyun hangi klasorde? Normalde kendi altindaki "Oyun"; orada oyun
        // yoksa ve oyun_klasoru.txt oyunu iceren bir yol tutuyorsa o yol
        public static string OyunKlasoru(string root)
        {
            string vars = Path.Combine(root, "Oyun");
            try
            {
                string f = Path.Combine(root, OyunKlasoruDosyasi);
                if (File.Exists(f))
                {
                    string p = File.ReadAllText(f).Trim();
                    // The saved path wins only while root\Oyun has no game, so once the game lands
                    // there a stale oyun_klasoru.txt is ignored; an empty or whitespace-only file
                    // also falls back to root\Oyun.
                    if (p.Length > 0 && OyunVar(p) && !OyunVar(vars)) return p;
                }
            }
            catch { }
            return vars;
        }

        // Guvenlik: exe adi yol birlesimine gidecekse temiz olmali
        public static bool GuvenliExe(string exe)
        {
            // Rejecting "..", ":" and both slash kinds means the name cannot leave the folder it
            // is combined with: "ALAZ.exe" passes, "..\x.exe", "C:x.exe" and "sub/x.exe" fail.
            return !string.IsNullOrEmpty(exe) && !exe.Contains("..") && !exe.Contains(":") &&
                !exe.Contains("\\") && !exe.Contains("/") &&
                exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase);
        }

        // Eski adli oyun (CylalinRPG.exe ve CylalinRPG_Data) yeni exe adina tasinir.
        // beklenenBoyut: yamanin dosya boyutlari (doğrulama icin)
        public static string OyunAdiniDegistir(string oyunDir, string yeniExe, System.Func<string, long> beklenenBoyut)
        {
            // A null result means nothing was attempted or changed; callers get a log line only
            // when something moved.
            if (!GuvenliExe(yeniExe) || !Directory.Exists(oyunDir)) return null;
            string yeniAd = Path.GetFileNameWithoutExtension(yeniExe);
            // Renaming to the old name, compared case-insensitively, is treated as nothing to do.
            if (string.Equals(yeniAd, EskiOyunAdi, StringComparison.OrdinalIgnoreCase)) return null;
            string eskiExe = Path.Combine(oyunDir, "CylalinRPG.exe");
            string yeniDotExe = Path.Combine(oyunDir, yeniAd + ".exe");
            string eskiData = Path.Combine(oyunDir, "CylalinRPG_Data");
            string yeniData = Path.Combine(oyunDir, yeniAd + "_Data");
            var sb = new StringBuilder();
            // Three cases: no new _Data folder, so the whole folder is moved; a new one exists and
            // the old is a link, so it is left alone; otherwise files are merged one by one.
            if (Directory.Exists(eskiData))
            {
                if (!Directory.Exists(yeniData))
                {
                    Directory.Move(eskiData, yeniData);
                    sb.Append("CylalinRPG_Data -> " + yeniAd + "_Data; ");
                }
                else if (Baglanti(eskiData))
                {
                    // Merging here would move files out of the folder the link points at, so
                    // nothing is touched.
                    sb.Append("CylalinRPG_Data bir baglanti (junction), birlestirilmedi; ");
                }
                else
                {
                    int tasinan = 0, degisen = 0;
                    Birlestir(eskiData, yeniData, yeniAd + "_Data", beklenenBoyut, ref tasinan, ref degisen);
                    sb.Append("CylalinRPG_Data -> " + yeniAd + "_Data birlestirildi (" + tasinan + " dosya tasindi, " + degisen + " bozuk yeni dosya eskisiyle degisti); ");
                }
            }
            // If both exes exist, the old one stays; EskiOyunKalintisiniSil can remove it later.
            if (File.Exists(eskiExe) && !File.Exists(yeniDotExe))
            {
                File.Move(eskiExe, yeniDotExe);
                sb.Append("CylalinRPG.exe -> " + yeniAd + ".exe; ");
            }
            // Runs even when nothing moved on this call, so index entries left by an earlier
            // rename are still fixed.
            int kayit = IndexTasi(oyunDir, yeniAd);
            if (kayit > 0) sb.Append("index: " + kayit + " kayit yeni yola tasindi; ");
            return sb.Length > 0 ? "oyun adi: " + sb.ToString().TrimEnd(' ', ';') : null;
        }

        // CylalinRPG_Data -> yeniAd_Data'ya dosya dosya: hedefte olmayan tasinir,
        // hedefteki boyutu yamaya uymayan ama eskisi uyan dosya eskisiyle degisir
        static void Birlestir(string eski, string yeni, string rel, System.Func<string, long> beklenen, ref int tasinan, ref int degisen)
        {
            // rel is the forward-slash path relative to the game folder, e.g.
            // "ALAZ_Data/Managed/a.dll", and is the key passed to beklenen. Files left in eski are
            // not deleted here.
            Directory.CreateDirectory(yeni);
            foreach (string f in Directory.GetFiles(eski))
            {
                string d = Path.GetFileName(f);
                string hedef = Path.Combine(yeni, d);
                string irel = rel + "/" + d;
                if (!File.Exists(hedef)) { File.Move(f, hedef); tasinan++; continue; }
                // A null delegate or a negative size means the expected size is unknown, and the
                // existing target is kept.
                long boy = beklenen != null ? beklenen(irel) : -1;
                // Replaces only when the target is wrong and the old file is right: with an
                // expected 1000 bytes, a target of 900 and old of 1000 it swaps; if the old is
                // also 900 the target stays.
                if (boy >= 0 && new FileInfo(hedef).Length != boy && new FileInfo(f).Length == boy)
                {
                    File.Delete(hedef);
                    File.Move(f, hedef);
                    degisen++;
                }
            }
            foreach (string d in Directory.GetDirectories(eski))
            {
                string ad = Path.GetFileName(d);
                // Linked subfolders are skipped, so nothing beneath a junction is moved.
                if (Baglanti(d)) continue;
                Birlestir(d, Path.Combine(yeni, ad), rel + "/" + ad, beklenen, ref tasinan, ref degisen);
            }
        }

        // index.txt'de eski yolla kayitli olup dosyasi artik yeni yolda duran
        // kayitlar yeni yola tasinir
        public static int IndexTasi(string oyunDir, string yeniAd)
        {
            // Lines have the form "path|rest"; lines without '|' or starting with it are copied
            // through unchanged.
            string p = Path.Combine(Path.Combine(oyunDir, ".yama"), "index.txt");
            if (!File.Exists(p)) return 0;
            string[] satirlar = File.ReadAllLines(p);
            // All indexed paths are collected first so a rewrite never creates a second entry for
            // a path already listed.
            var mevcut = new HashSet<string>();
            foreach (string s in satirlar)
            {
                int k = s.IndexOf('|');
                if (k > 0) mevcut.Add(s.Substring(0, k));
            }
            var yeniler = new List<string>(satirlar.Length);
            int n = 0;
            foreach (string s in satirlar)
            {
                int k = s.IndexOf('|');
                if (k <= 0) { yeniler.Add(s); continue; }
                string kayitYolu = s.Substring(0, k);
                string hedef = null;
                // Maps "CylalinRPG.exe" to the new exe, and "CylalinRPG_Data/x" to
                // "<yeniAd>_Data/x" by skipping the old name's length plus 6 for "_Data/"; with
                // yeniAd "ALAZ", "CylalinRPG_Data/level0" becomes "ALAZ_Data/level0". The prefix
                // test is ordinal and case-sensitive.
                if (kayitYolu == "CylalinRPG.exe") hedef = yeniAd + ".exe";
                else if (kayitYolu.StartsWith(EskiOyunAdi + "_Data/", StringComparison.Ordinal)) hedef = yeniAd + "_Data/" + kayitYolu.Substring(EskiOyunAdi.Length + 6);
                // Rewritten only when the new path is not indexed yet, its file exists, and the
                // old file is gone; any other line is kept as it was.
                if (hedef != null && !mevcut.Contains(hedef) && File.Exists(Path.Combine(oyunDir, hedef.Replace('/', Path.DirectorySeparatorChar))) && !File.Exists(Path.Combine(oyunDir, kayitYolu.Replace('/', Path.DirectorySeparatorChar))))
                {
                    // Substring(k) keeps the '|' and everything after it, so only the path
                    // changes.
                    yeniler.Add(hedef + s.Substring(k));
                    mevcut.Add(hedef);
                    n++;
                }
                else yeniler.Add(s);
            }
            if (n > 0)
            {
                // The full content is written to a side file before the original is overwritten;
                // output uses "\n" line endings with a trailing newline.
                string gecici = p + ".yeni";
                File.WriteAllText(gecici, string.Join("\n", yeniler.ToArray()) + "\n");
                File.Copy(gecici, p, true);
                File.Delete(gecici);
            }
            return n;
        }

        // Yeni adli exe kuruluysa eskiden kalan CylalinRPG.exe ve CylalinRPG_Data
        // silinir; yama hala eski adli bir dosya iceriyorsa hicbir sey silinmez
        public static string EskiOyunKalintisiniSil(string oyunDir, string yeniExe, IEnumerable<string> yamaDosyalari)
        {
            if (!GuvenliExe(yeniExe) || !Directory.Exists(oyunDir)) return null;
            string yeniAd = Path.GetFileNameWithoutExtension(yeniExe);
            if (string.Equals(yeniAd, EskiOyunAdi, StringComparison.OrdinalIgnoreCase)) return null;
            // Without the new exe installed, removing the old one could leave no playable game.
            if (!File.Exists(Path.Combine(oyunDir, yeniExe))) return null;
            // Any patch file name beginning with the old name aborts everything, so files the
            // patch still expects under that name survive.
            foreach (string verilen in yamaDosyalari)
                if (verilen != null && verilen.StartsWith(EskiOyunAdi, StringComparison.OrdinalIgnoreCase)) return null;
            var sb = new StringBuilder();
            string eskiExe = Path.Combine(oyunDir, "CylalinRPG.exe");
            string eskiData = Path.Combine(oyunDir, "CylalinRPG_Data");
            // Each deletion has its own try, so a locked exe does not stop the _Data removal;
            // failures become part of the returned text.
            try
            {
                if (File.Exists(eskiExe))
                {
                    File.Delete(eskiExe);
                    sb.Append("CylalinRPG.exe silindi; ");
                }
            }
            catch (Exception e)
            {
                sb.Append("eski exe silinemedi: " + e.Message + "; ");
            }
            try
            {
                if (Directory.Exists(eskiData))
                {
                    GuvenliSil(eskiData);
                    sb.Append("CylalinRPG_Data silindi; ");
                }
            }
            catch (Exception e)
            {
                sb.Append("eski _Data silinemedi: " + e.Message + "; ");
            }
            return sb.Length > 0 ? "eski oyun kalintisi: " + sb.ToString().TrimEnd(' ', ';') : null;
        }

        // Yolu degismis kurulumu tasi/yerinde birak. tasi: launcher ayarlari ve
        // Oyun/ yeni klasore alinir, tasinamazsa oyun_klasoru.txt eski yeri tutar.
        // sil: oyun eski yerde kalmadiysa kullanici dosyalari kopyalanir ve eski
        // klasor silinir; calisan exe ve kopyalanamayan dosyalar birakilir
        public static string EskiKurulumuTasi(string eskiDir, string yeniDir, bool tasi, bool sil, string calisanExe)
        {
            // Null when either path is empty, the old folder is missing, or both resolve to the
            // same folder.
            if (string.IsNullOrEmpty(eskiDir) || string.IsNullOrEmpty(yeniDir)) return null;
            if (!Directory.Exists(eskiDir) || AyniYol(eskiDir, yeniDir)) return null;
            var sb = new StringBuilder();
            string eskiOyun = Path.Combine(eskiDir, "Oyun");
            string yeniOyun = Path.Combine(yeniDir, "Oyun");
            string konum = Path.Combine(yeniDir, OyunKlasoruDosyasi);
            if (tasi)
            {
                Directory.CreateDirectory(yeniDir);
                // Settings are copied, never overwriting a file already in the new folder.
                foreach (string ad in new[] { "launcher_ayar.txt", "launcher_ayarlar.txt" })
                {
                    try
                    {
                        string k = Path.Combine(eskiDir, ad);
                        string h = Path.Combine(yeniDir, ad);
                        if (File.Exists(k) && !File.Exists(h)) { File.Copy(k, h); sb.Append(ad + " kopyalandi; "); }
                    }
                    catch (Exception e) { sb.Append(ad + " kopyalanamadi: " + e.Message + "; "); }
                }
                if (Directory.Exists(eskiOyun))
                {
                    if (!OyunVar(yeniOyun))
                    {
                        try
                        {
                            // bos kalinti klasoru temizle
                            if (Directory.Exists(yeniOyun)) Directory.Delete(yeniOyun, false);
                            Directory.Move(eskiOyun, yeniOyun);
                            // Removing the saved path makes OyunKlasoru use the new root\Oyun.
                            try { if (File.Exists(konum)) File.Delete(konum); } catch { }
                            sb.Append("oyun klasoru tasindi: " + eskiOyun + " -> " + yeniOyun + "; ");
                        }
                        catch (Exception e)
                        {
                            // OyunKlasoru will use this path only while the new Oyun folder holds
                            // no game.
                            try { File.WriteAllText(konum, eskiOyun); } catch { }
                            sb.Append("oyun klasoru TASINAMADI (" + e.GetType().Name + ": " + e.Message + "), eski yerinde kullaniliyor: " + eskiOyun + "; ");
                        }
                    }
                    else
                    {
                        // zaten bir "Oyun" var: o kazanir
                        try { if (File.Exists(konum)) File.Delete(konum); } catch { }
                        sb.Append("iki oyun klasoru var: yenisi kullaniliyor, eskisi (" + eskiOyun + ") silinmedi; ");
                    }
                }
            }
            // Deletion happens only when the old Oyun folder is gone (moved or never present);
            // with tasi false and Oyun still there, nothing is deleted.
            if (sil && !Directory.Exists(eskiOyun))
            {
                // Silinemeyen bir sey kalirsa eski klasor durur ve
                // bir sonraki acilista yine denenir
                bool kalan = false;
                try
                {
                    // User files are copied before anything is deleted; names that failed to copy
                    // are kept in the old folder below.
                    var kurtarilan = KullaniciDosyalariniKopyala(eskiDir, yeniDir);
                    if (kurtarilan.Count > 0)
                    {
                        kalan = true;
                        sb.Append("kopyalanamayan kullanici dosyasi eski yerde birakildi: " + string.Join(", ", kurtarilan.ToArray()) + "; ");
                    }
                    foreach (string d in Directory.GetDirectories(eskiDir))
                    {
                        try { GuvenliSil(d); }
                        catch { kalan = true; }
                    }
                    foreach (string f in Directory.GetFiles(eskiDir))
                    {
                        // The running exe cannot be deleted, so it is skipped and the folder kept
                        // for a later attempt.
                        if (!string.IsNullOrEmpty(calisanExe) && AyniYol(f, calisanExe)) { kalan = true; continue; }
                        if (kurtarilan.Contains(Path.GetFileName(f))) continue;
                        try { File.Delete(f); }
                        catch { kalan = true; }
                    }
                    // Non-recursive, and only when every entry was removed.
                    if (!kalan) Directory.Delete(eskiDir, false);
                }
                catch { kalan = true; }
                sb.Append(kalan ? "eski kurulum klasoru tam silinemedi (kilitli dosya), sonraki acilista yeniden denenecek; " : "eski kurulum klasoru silindi: " + eskiDir + "; ");
            }
            return sb.Length > 0 ? sb.ToString().TrimEnd(' ', ';') : null;
        }

        /// <summary>
        /// True for any reparse point such as a junction or symbolic link; a missing path or
        /// unreadable attributes gives false.
        /// </summary>
        public static bool Baglanti(string p)
        {
            try
            {
                FileAttributes a = File.GetAttributes(p);
                return (a & FileAttributes.ReparsePoint) != 0;
            }
            catch { return false; }
        }

        // Icten disa; baglanti noktalari boyunca sadece baglantinin kendisi
        public static void GuvenliSil(string dir)
        {
            // A link is removed as an entry only, leaving its target's contents untouched. Other
            // exceptions propagate to the caller.
            if (Baglanti(dir)) { Directory.Delete(dir, false); return; }
            foreach (string d in Directory.GetDirectories(dir)) GuvenliSil(d);
            foreach (string f in Directory.GetFiles(dir))
            {
                // Clears attributes such as read-only that would make File.Delete fail.
                try { File.SetAttributes(f, FileAttributes.Normal); } catch { }
                File.Delete(f);
            }
            Directory.Delete(dir, false);
        }

        /// <summary>
        /// Everything not excluded counts as a user file, compared in lower case: "save1.dat" is
        /// true, "ALAZ.EXE" and "x.exe.eski.bak" are false.
        /// </summary>
        public static bool KullaniciDosyasi(string ad)
        {
            string l = (ad ?? "").ToLowerInvariant();
            if (l.Length == 0) return false;
            if (l.EndsWith(".exe") || l.Contains(".exe.eski")) return false;
            if (l.EndsWith(".yeni") || l.EndsWith(".lnk")) return false;
            if (l == "kurulum_log.txt" || l == "launcher_hata.txt") return false;
            if (l == "launcher_ayar.txt" || l == "launcher_ayarlar.txt") return false;
            if (l == OyunKlasoruDosyasi) return false;
            return true;
        }

        /// <summary>
        /// Only files directly in eskiDir are considered; an existing target is left as is and
        /// counts as success. Returns the names whose copy threw.
        /// </summary>
        public static List<string> KullaniciDosyalariniKopyala(string eskiDir, string yeniDir)
        {
            var kalan = new List<string>();
            foreach (string f in Directory.GetFiles(eskiDir))
            {
                string ad = Path.GetFileName(f);
                if (!KullaniciDosyasi(ad) || Baglanti(f)) continue;
                try
                {
                    Directory.CreateDirectory(yeniDir);
                    string hedef = Path.Combine(yeniDir, ad);
                    if (!File.Exists(hedef)) File.Copy(f, hedef);
                }
                catch { kalan.Add(ad); }
            }
            return kalan;
        }

        /// <summary>
        /// Only the file name part is checked: "C:\x\CylalinRPG.exe" is true, "ALAZ.exe" false,
        /// "cylalin_setup.EXE" true.
        /// </summary>
        public static bool YerindeAdDegisimi(string exeAd)
        {
            string ad = Path.GetFileName(exeAd ?? "");
            return ad.Length > 0
                && !string.Equals(ad, "ALAZ.exe", StringComparison.OrdinalIgnoreCase)
                && ad.IndexOf("cylalin", StringComparison.OrdinalIgnoreCase) >= 0
                && ad.EndsWith(".exe", StringComparison.OrdinalIgnoreCase);
        }

        // Eski markali bir kisayol mu (adinda "cylalin" / "fendeto" geciyor mu)
        public static bool EskiMarkaliKisayol(string lnk)
        {
            // Only the base name is checked, so a folder in the path never matches; a null path
            // gives an empty name and false.
            string ad = Path.GetFileNameWithoutExtension(lnk ?? "");
            return ad.IndexOf("cylalin", StringComparison.OrdinalIgnoreCase) >= 0 || ad.IndexOf("fendeto", StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
