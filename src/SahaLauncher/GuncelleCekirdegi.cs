/*
 * Splits files into content-defined chunks named by their SHA-1, describes a release as a text
 * manifest of packs, compressed chunk locations and per-file chunk lists, and brings a local game
 * folder up to date with it. FetchManifest downloads the manifest and, when the embedded key is
 * set, checks its RSA signature before parsing it. Updater.Run then calls Update, which finds
 * stale files through a size/time/hash index, reuses chunks found in the old copies of those
 * files, and downloads only the rest with HTTP range requests grouped per pack. Each file is
 * rebuilt into a temporary copy, checked against its whole-file hash and moved into place. The
 * .yama\index.txt index and the .yama\parca chunk cache are the state shared between these steps
 * and between runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Cylalin.Patch
{
    // =====================================================================
    //  YAMA GUNCELLEYICI
    //
    //  Amac: ARTIRIMLI (delta) indirme. Her parcanin Sha1 haslesi var.
    //  Guncelleme sadece FARKLI parcalari indirir; ayni parcalar yerelden gelir.
    //
    //  Not: Parcalar sunucudaki paket dosyalarindan aralik (Range) istekleriyle
    //  cekilir; birbirine yakin parcalar tek istekte birlestirilir.
    // =====================================================================
    public struct Chunk
    {
        /// <summary>
        /// Lowercase hex SHA-1 of exactly Length bytes starting at Offset, as built by Hex; chunks
        /// are matched across files and the manifest by this string alone.
        /// </summary>
        public string Hash;   // hasle
        public long Offset;   // dosya icindeki baslangic
        public int Length;
    }

    /// <summary>
    /// Content-defined chunker: cut points come from a rolling hash of the bytes, so an unchanged
    /// stretch of a file tends to produce the same chunks even when bytes before it were inserted
    /// or removed.
    /// </summary>
    public static class Chunker
    {
        /// <summary>
        /// Every chunk except the last one of a file is at least MinSize long, and none is longer
        /// than MaxSize.
        /// </summary>
        public const int MinSize = 32 * 1024;      // 32 KB
        public const int MaxSize = 512 * 1024;     // 512 KB
        /// <summary>
        /// Low 17 bits of the rolling hash must all be zero for a cut, so past MinSize a cut is
        /// expected about once every 128 KB of random-looking data.
        /// </summary>
        const ulong Mask = (1UL << 17) - 1;

        /// <summary>
        /// Fixed table of 256 pseudo-random 64-bit values, one per byte value; it must never
        /// change, or chunk hashes would no longer match those in existing manifests.
        /// </summary>
        static readonly ulong[] Gear = MakeGear();
        static ulong[] MakeGear()
        {
            ulong[] g = new ulong[256];
            ulong x = 0x9E3779B97F4A7C15;
            for (int i = 0; i < 256; i++)
            {
                // Xorshift step advancing the state; each table entry is the state after a step,
                // multiplied by a constant.
                x ^= x >> 12; x ^= x << 25; x ^= x >> 27;
                g[i] = x * 0x2545F4914F6CDD1D;
            }
            return g;
        }

        // onChunk(offset, veri, uzunluk) - veri tamponu her seferinde YENIDEN kullanilir
        public static List<Chunk> Split(string path, Action<long, byte[], int> onChunk = null, Action<long, long> progress = null)
        {
            List<Chunk> list = new List<Chunk>();
            // Reads the file through a 1 MB buffer; the whole file is never held in memory, only
            // up to MaxSize bytes of it at a time.
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20))
            using (SHA1 sha = SHA1.Create())
            {
                long total = fs.Length;
                // Sliding window: the first avail bytes are data not yet assigned to a chunk.
                byte[] buf = new byte[MaxSize];
                int avail = 0;
                long offset = 0;
                bool eof = false;
                while (true)
                {
                    // Tops the window up to MaxSize before each cut, so FindCut only sees fewer
                    // than MaxSize bytes once the end of the file has been reached.
                    while (!eof && avail < MaxSize)
                    {
                        int r = fs.Read(buf, avail, MaxSize - avail);
                        if (r <= 0) { eof = true; break; }
                        avail += r;
                    }
                    // An empty file, or the end after the last chunk, ends the loop; an empty file
                    // yields an empty list.
                    if (avail == 0) break;
                    int cut = FindCut(buf, avail, eof);
                    string h = Hex(sha.ComputeHash(buf, 0, cut));
                    list.Add(new Chunk { Hash = h, Offset = offset, Length = cut });
                    // The callback gets the shared window buffer, valid only until it returns,
                    // because the leftover bytes are shifted over it on the next line.
                    if (onChunk != null) onChunk(offset, buf, cut);
                    offset += cut;
                    if (progress != null) progress(offset, total);
                    // Shifts the unconsumed tail to the front; e.g. avail=524288 and cut=200000
                    // leave 324288 bytes at index 0 for the next round.
                    Buffer.BlockCopy(buf, cut, buf, 0, avail - cut);
                    avail -= cut;
                }
            }
            return list;
        }

        /// <summary>
        /// Returns the length of the next chunk, taken from the start of b, looking at the first n
        /// bytes.
        /// </summary>
        static int FindCut(byte[] b, int n, bool eof)
        {
            // With n at most 32 KB (possible only at the end of the file) the whole remainder
            // becomes one chunk.
            if (n <= MinSize) return n;
            ulong h = 0;
            // Scanning starts at MinSize, so bytes before it never influence the cut; a chunk is
            // cut at the first position where the hash matches, or at limit.
            int limit = Math.Min(n, MaxSize);
            for (int i = MinSize; i < limit; i++)
            {
                // Gear rolling hash: shifting left by one per byte pushes a byte's contribution
                // out of the 64-bit value after 64 more bytes, so the hash depends only on the
                // most recent 64 bytes.
                h = (h << 1) + Gear[b[i]];
                // i + 1 keeps the matching byte in the current chunk.
                if ((h & Mask) == 0) return i + 1;
            }
            // No match: a full window is cut at MaxSize (524288 bytes), while a shorter tail at
            // the end of the file becomes one chunk of its full length.
            return limit;
        }

        /// <summary>
        /// Two lowercase hex digits per byte, e.g. bytes {0x0A, 0xFF} become "0aff"; used for every
        /// hash string in this code.
        /// </summary>
        public static string Hex(byte[] d)
        {
            StringBuilder sb = new StringBuilder(d.Length * 2);
            foreach (byte x in d) sb.Append(x.ToString("x2"));
            return sb.ToString();
        }

        /// <summary>
        /// Compresses the first len bytes of data to raw deflate (no zlib or gzip header).
        /// </summary>
        public static byte[] Deflate(byte[] data, int len)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                // leaveOpen is true so the MemoryStream survives disposing the DeflateStream,
                // which is what flushes the last compressed block before ToArray.
                using (DeflateStream ds = new DeflateStream(ms, CompressionMode.Compress, true))
                    ds.Write(data, 0, len);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Decompresses len bytes at offset in data and requires exactly rawLen output bytes;
        /// Update uses it to cut single chunks out of a downloaded range.
        /// </summary>
        public static byte[] Inflate(byte[] data, int offset, int len, int rawLen)
        {
            byte[] outBuf = new byte[rawLen];
            using (MemoryStream ms = new MemoryStream(data, offset, len))
            using (DeflateStream ds = new DeflateStream(ms, CompressionMode.Decompress))
            {
                int got = 0;
                // Read can return fewer bytes than asked, so it loops until rawLen bytes arrive or
                // the stream ends.
                while (got < rawLen)
                {
                    int r = ds.Read(outBuf, got, rawLen - got);
                    if (r <= 0) break;
                    got += r;
                }
                // Too little output is an error; any output beyond rawLen is never read and goes
                // unnoticed.
                if (got != rawLen) throw new IOException("Parca acilamadi (eksik veri)");
            }
            return outBuf;
        }
    }

    // =====================================================================
    public class ChunkLoc
    {
        public string Hash;
        /// <summary>
        /// Index into Manifest.Packs, the position of the pack line in the manifest, not a tag.
        /// </summary>
        public int Pack;
        /// <summary>
        /// Byte offset of this chunk's compressed data inside the pack file.
        /// </summary>
        public long Offset;
        /// <summary>
        /// Packed is the compressed length in the pack, Raw the length after Inflate.
        /// </summary>
        public int Packed;
        public int Raw;
    }

    public class PackInfo
    {
        /// <summary>
        /// Tag and Name form the download URL BaseUrl/download/Tag/Name.
        /// </summary>
        public string Tag;
        public string Name;
        public long Size;
    }

    public class FileEntry
    {
        public string Path;
        public long Size;
        public string Hash;
        /// <summary>
        /// Chunk hashes in file order; concatenating these chunks' raw bytes rebuilds the file.
        /// </summary>
        public List<string> Chunks = new List<string>();
    }

    /// <summary>
    /// Release description: version, packs, where each chunk lives, and which chunks make up each
    /// file.
    /// </summary>
    public class Manifest
    {
        public int Version;
        public string Exe = "CylalinRPG.exe";
        // Surum notlari (base64 ile tek satir)
        public string Notes = "";
        public List<PackInfo> Packs = new List<PackInfo>();
        public Dictionary<string, ChunkLoc> Chunks = new Dictionary<string, ChunkLoc>();
        public List<FileEntry> Files = new List<FileEntry>();

        /// <summary>
        /// Line-based text format with one record per line and space-separated fields; paths and
        /// notes are base64 so spaces and newlines in them cannot break a line.
        /// </summary>
        public string Write()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("CYLALIN-MANIFEST 1\n");
            sb.Append("version ").Append(Version).Append('\n');
            sb.Append("exe ").Append(Exe).Append('\n');
            sb.Append("notes ").Append(Convert.ToBase64String(Encoding.UTF8.GetBytes(Notes ?? ""))).Append('\n');
            foreach (PackInfo p in Packs)
                sb.Append("pack ").Append(p.Tag).Append(' ').Append(p.Name).Append(' ').Append(p.Size).Append('\n');
            foreach (ChunkLoc c in Chunks.Values)
                sb.Append("chunk ").Append(c.Hash).Append(' ').Append(c.Pack).Append(' ').Append(c.Offset).Append(' ')
                  .Append(c.Packed).Append(' ').Append(c.Raw).Append('\n');
            foreach (FileEntry f in Files)
            {
                sb.Append("file ").Append(Convert.ToBase64String(Encoding.UTF8.GetBytes(f.Path)))
                  .Append(' ').Append(f.Size).Append(' ').Append(f.Hash).Append('\n');
                // The fc line belongs to the file line just before it; Parse relies on this order.
                sb.Append("fc ").Append(string.Join(",", f.Chunks.ToArray())).Append('\n');
            }
            return sb.ToString();
        }

        /// <summary>
        /// Reads the Write format; unknown keys, including the header line, are skipped, and
        /// malformed numbers or missing fields throw from Parse or an index out of range.
        /// </summary>
        public static Manifest Parse(string text)
        {
            Manifest m = new Manifest();
            FileEntry cur = null;
            foreach (string raw in text.Split('\n'))
            {
                string line = raw.TrimEnd('\r');
                if (line.Length == 0) continue;
                // Splits off the key at the first space; rest is the remainder of the line, split
                // again on spaces for multi-field records.
                int sp = line.IndexOf(' ');
                string key = sp < 0 ? line : line.Substring(0, sp);
                string rest = sp < 0 ? "" : line.Substring(sp + 1);
                string[] p = rest.Split(' ');
                switch (key)
                {
                    case "version": m.Version = int.Parse(rest); break;
                    case "exe": m.Exe = rest; break;
                    case "notes": m.Notes = Encoding.UTF8.GetString(Convert.FromBase64String(rest)); break;
                    case "pack":
                        m.Packs.Add(new PackInfo { Tag = p[0], Name = p[1], Size = long.Parse(p[2]) }); break;
                    case "chunk":
                        // A repeated chunk hash overwrites the earlier entry, so the last line
                        // wins.
                        m.Chunks[p[0]] = new ChunkLoc { Hash = p[0], Pack = int.Parse(p[1]),
                            Offset = long.Parse(p[2]), Packed = int.Parse(p[3]), Raw = int.Parse(p[4]) }; break;
                    case "file":
                        cur = new FileEntry { Path = Encoding.UTF8.GetString(Convert.FromBase64String(p[0])),
                            Size = long.Parse(p[1]), Hash = p[2] };
                        m.Files.Add(cur); break;
                    case "fc":
                        // An fc line before any file line, or an empty one, adds nothing.
                        if (cur != null && rest.Length > 0) cur.Chunks.AddRange(rest.Split(','));
                        break;
                }
            }
            return m;
        }

        // dosyanin SHA-1'i, RAM'e almadan akis halinde okunarak.
        public static string FileHash(string path)
        {
            // ComputeHash(Stream) reads the file to its end in blocks, returning the same
            // lowercase hex form as chunk hashes so it can be compared with FileEntry.Hash.
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20))
            using (SHA1 sha = SHA1.Create())
                return Chunker.Hex(sha.ComputeHash(fs));
        }
    }

    /// <summary>Yama rehberinin imza/dogrulama yardimcilari (RSA-SHA256).</summary>
    public static class YamaImza
    {
        /// <summary>
        /// Launcher'a gomulu acik anahtar (public XML). BOS birakilirsa imza
        /// kontrolu devre disi kalir (eski, imzasiz kurulumlarla geriye donukluk).
        /// </summary>
        public const string AcikAnahtar = "<RSAKeyValue><Modulus>4loYbNkPu4kxD3NYx3ch0WC+YySdV2ND8ANVGqo1yMCCuHL78fGJ/GRSu5bq+X2o35M0z1r+KThayqSpVEhnaF6onU6a/c1tCnDei3ShS6PhC8MQCJ5h/+4osNPnkVxPCOgqmSkyDqensLc9vzusKkmt70qDFaNdZ/ip2NYuVviVVlg0lU4xj6IxL/UrQ1aqFiwBS4yKrCzrplpkjKjtfYzvuo0pf1JRquzFnlUeYE0vmhj2u3FKP8WIxEz1Aj46k4zRiv+3RktiDEgCi3y7bceQKQo4tPJlJuWuz5epMXeeUBdrP9nOuw2rOFhhMaY3PXS+MUCGi2ljFAu5qxov9aZh/ZH12dDvYlVJrjhBvLtZxcWPuCMUi9zxodW+P1/AN5heYsuvh0GvpYY0+VUzecuLXU9m0jpcCKUh8yPDGzioL8iW0N9BAAHFPAvuT+8RIVJxQBHtmA3EFxUYtIQ5v53K/3zHlJBwyBkM7ODkhZSwpcajTHMvk4LzddQi2kyb</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        /// <summary>Imza kontrolu bu kurulumda etkin mi?</summary>
        public static bool Etkin { get { return AcikAnahtar.Length > 0; } }

        // Satir sonlari filtreden/editorden farkli gelip imzayi bozmasin diye
        // imzalama ve dogrulama ikisi de \n normalize UTF-8 uzerinden yapilir.
        static byte[] Veri(string metin)
        {
            // CRLF and LF texts give the same bytes, e.g. "a\r\nb" and "a\nb" both sign as "a\nb".
            return Encoding.UTF8.GetBytes((metin ?? "").Replace("\r", ""));
        }

        /// <summary>Metni gizli anahtarla imzalar (SHA256), imzayi base64 dondurur.</summary>
        public static string Imzala(string metin, string gizliXml)
        {
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                // Keeps the imported key from being stored in the machine's key container.
                rsa.PersistKeyInCsp = false;
                rsa.FromXmlString(gizliXml);
                // PKCS#1 v1.5 signature over the SHA-256 of the normalized text.
                byte[] imza = rsa.SignData(Veri(metin), "SHA256");
                return Convert.ToBase64String(imza);
            }
        }

        /// <summary>Verilen (acik) anahtarla dogrulamayi dener; herhangi bir ayristirma
        /// hatasi (bozuk base64, gecersiz XML) dahil her hataya KARSI false doner.</summary>
        public static bool Dogrula(string metin, string imzaB64, string acikXml)
        {
            // A missing key counts as a failed check here; only the two-argument overload treats
            // an unset key as pass.
            if (string.IsNullOrEmpty(acikXml)) return false;
            try
            {
                // Surrounding whitespace, such as a trailing newline from the .sig file, is
                // trimmed before decoding.
                byte[] imza = Convert.FromBase64String((imzaB64 ?? "").Trim());
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
                {
                    rsa.PersistKeyInCsp = false;
                    rsa.FromXmlString(acikXml);
                    // Any exception above, such as bad base64 or malformed key XML, reaches the
                    // catch below and gives false.
                    return rsa.VerifyData(Veri(metin), "SHA256", imza);
                }
            }
            catch { return false; }
        }

        /// <summary>Launcher gomulu anahtariyla dogrular. Imza kontrolu devre disiysa
        /// (AcikAnahtar bossa) her zaman true doner (geriye donukluk).</summary>
        public static bool Dogrula(string metin, string imzaB64)
        {
            // With AcikAnahtar set, as it is here, Etkin is true and the embedded key is always
            // used.
            if (!Etkin) return true;
            return Dogrula(metin, imzaB64, AcikAnahtar);
        }

        /// <summary>3072 bitlik yeni RSA cifti uretir.</summary>
        public static void YeniAnahtar(out string gizliXml, out string acikXml)
        {
            // Returns both halves as XML; the private XML is what Imzala expects, the public one
            // is the form AcikAnahtar holds.
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(3072))
            {
                rsa.PersistKeyInCsp = false;
                gizliXml = rsa.ToXmlString(true);
                acikXml = rsa.ToXmlString(false);
            }
        }
    }

    // =====================================================================
    public class Updater
    {
        readonly string GameDir;
        readonly string BaseUrl;
        /// <summary>
        /// Progress callback: two text lines and a fraction 0-1, or -1 when no fraction applies.
        /// </summary>
        readonly Action<string, string, double> status;  // (satir1, satir2, ilerleme 0-1 veya -1)

        public Updater(string gameDir, string baseUrl, Action<string, string, double> status)
        {
            GameDir = gameDir;
            // Trailing slashes are stripped so URLs built as BaseUrl + "/download/..." have a
            // single slash.
            BaseUrl = baseUrl.TrimEnd('/');
            this.status = status;
        }

        /// <summary>
        /// Hidden folder under the game directory holding the index, the version file and the chunk
        /// cache.
        /// </summary>
        string MetaDir { get { return Path.Combine(GameDir, ".yama"); } }

        void SetStatus(string s, string d = null, double f = -1)
        {
            if (status != null) status(s, d, f);
        }

        /// <summary>
        /// surum.txt is written only after Update returns; if Update throws, the previous version
        /// number stays.
        /// </summary>
        public void Run(Manifest m)
        {
            Directory.CreateDirectory(MetaDir);
            Update(m);
            File.WriteAllText(Path.Combine(MetaDir, "surum.txt"), m.Version.ToString());
        }

        public static Manifest FetchManifest(string baseUrl)
        {
            // Fixed path under the base URL; the signature is expected at the same URL plus
            // ".sig".
            string url = baseUrl.TrimEnd('/') + "/latest/download/manifest.txt";
            string text = DownloadString(url);
            // With verification on, a missing signature and a bad signature both stop the update
            // before the text is parsed.
            if (YamaImza.Etkin)
            {
                string sig;
                try { sig = DownloadString(url + ".sig"); }
                catch (Exception ex)
                { throw new Exception("Yama imzası indirilemedi (" + ex.Message + "). Güvenlik için güncelleme yapılmadı."); }
                // The signature covers the raw downloaded text, so Parse only sees text that
                // passed the check.
                if (!YamaImza.Dogrula(text, sig))
                { throw new Exception("Yama imzası doğrulanamadı. Güvenlik için güncelleme yapılmadı; indir.example'dan launcher'ı yeniden indir."); }
            }
            return Manifest.Parse(text);
        }

        // -----------------------------------------------------------------
        // Yerel dosya dizini (.yama\index.txt): degismemis dosyalari
        // yeniden hashlememek icin boy, zaman ve hasle tutulur.
        // -----------------------------------------------------------------
        class LocalInfo
        {
            /// <summary>
            /// File length and last-write time in UTC ticks when the hash was computed.
            /// </summary>
            public long Size; public long Ticks; public string Hash;
        }

        /// <summary>
        /// Missing index file gives an empty index, so every present file with the right size is
        /// hashed once.
        /// </summary>
        Dictionary<string, LocalInfo> LoadIndex()
        {
            Dictionary<string, LocalInfo> d = new Dictionary<string, LocalInfo>();
            string p = Path.Combine(MetaDir, "index.txt");
            if (!File.Exists(p)) return d;
            foreach (string l in File.ReadAllLines(p))
            {
                string[] q = l.Split('|');
                // Lines that do not split into exactly four fields are skipped rather than failing
                // the load.
                if (q.Length != 4) continue;
                d[q[0]] = new LocalInfo { Size = long.Parse(q[1]), Ticks = long.Parse(q[2]), Hash = q[3] };
            }
            return d;
        }

        /// <summary>
        /// Rewrites the whole index; keys are manifest paths, not local full paths.
        /// </summary>
        void SaveIndex(Dictionary<string, LocalInfo> d)
        {
            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<string, LocalInfo> kv in d)
                sb.Append(kv.Key).Append('|').Append(kv.Value.Size).Append('|')
                  .Append(kv.Value.Ticks).Append('|').Append(kv.Value.Hash).Append('\n');
            File.WriteAllText(Path.Combine(MetaDir, "index.txt"), sb.ToString());
        }

        /// <summary>
        /// Maps a manifest path to a full path inside GameDir and throws for anything that could
        /// leave it.
        /// </summary>
        string LocalPath(string rel)
        {
            string r = (rel ?? "").Replace('/', Path.DirectorySeparatorChar);
            // Rejects empty, absolute and drive-qualified paths, and any ".." segment, e.g.
            // "../x.dll" or "C:x".
            if (r.Length == 0 || Path.IsPathRooted(r) || r.Contains(":")
                || r.Split(Path.DirectorySeparatorChar).Any(p => p == ".."))
                throw new Exception("Yama listesinde geçersiz dosya yolu: " + rel);
            // Trailing separator on root keeps a sibling folder whose name starts with the game
            // folder's name from passing the prefix test.
            string root = Path.GetFullPath(GameDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(Path.Combine(GameDir, r));
            // Second check on the resolved path, compared case-insensitively.
            if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                throw new Exception("Yama listesinde oyun klasörü dışına yol: " + rel);
            return full;
        }

        /// <summary>
        /// Runs four phases: find stale files, map reusable chunks from their old copies, download
        /// missing chunks into the cache, then rebuild each stale file in manifest order.
        /// </summary>
        public void Update(Manifest m)
        {
            // Cached hashes let unchanged files skip the full SHA-1 pass.
            Dictionary<string, LocalInfo> index = LoadIndex();

            // 1. EKSIK veya DEGISMIS dosyalari bul
            List<FileEntry> stale = new List<FileEntry>();
            int fi = 0;
            foreach (FileEntry fe in m.Files)
            {
                fi++;
                // The checking phase uses the first 10% of the progress bar.
                SetStatus("Dosyalar kontrol ediliyor…", fe.Path, fi / (double)m.Files.Count * 0.10);
                string lp = LocalPath(fe.Path);
                if (!File.Exists(lp)) { stale.Add(fe); continue; }
                FileInfo info = new FileInfo(lp);
                if (info.Length != fe.Size) { stale.Add(fe); continue; }
                LocalInfo cached;
                // Same size and same write time as when last hashed: the cached hash is trusted
                // and the file is not read.
                if (index.TryGetValue(fe.Path, out cached) && cached.Size == info.Length
                    && cached.Ticks == info.LastWriteTimeUtc.Ticks)
                {
                    if (cached.Hash != fe.Hash) stale.Add(fe);
                    continue;
                }
                // dosya degismis: tum baytlari dogrula (RAM'e alma, akis halinde)
                string h = Manifest.FileHash(lp);
                // Records the fresh hash so the next run can skip this file if it stays untouched.
                index[fe.Path] = new LocalInfo { Size = info.Length, Ticks = info.LastWriteTimeUtc.Ticks, Hash = h };
                if (h != fe.Hash) stale.Add(fe);
            }

            // Nothing stale: only the refreshed index is saved.
            if (stale.Count == 0)
            {
                SaveIndex(index);
                return;
            }

            // parca haritasi (yerel dosyalardaki parcalarin yeri)
            Dictionary<string, Tuple<string, long, int>> sourceMap = new Dictionary<string, Tuple<string, long, int>>();
            // Chunk cache; it survives a failed run, so chunks downloaded before an error are not
            // fetched again.
            string cacheDir = Path.Combine(MetaDir, "parca");
            Directory.CreateDirectory(cacheDir);

            // 2. Eski dosyalardan nelerin geri donulebilir olduguna bak
            int incelenen = 0;
            // Only stale files that exist locally are split; the first location seen for a hash is
            // kept, e.g. a chunk present in two old files maps to the earlier one in the list.
            foreach (FileEntry sf in stale)
            {
                incelenen++;
                string lp = LocalPath(sf.Path);
                if (!File.Exists(lp)) continue;
                SetStatus("Eski dosyalar inceleniyor (" + incelenen + "/" + stale.Count + ")", sf.Path, 0.10);
                foreach (Chunk ch in Chunker.Split(lp, null, null))
                    if (!sourceMap.ContainsKey(ch.Hash))
                        sourceMap[ch.Hash] = Tuple.Create(lp, ch.Offset, ch.Length);
            }
            // 3. Yerelde bulunmayan parcalari paketlerden indir
            HashSet<string> need = new HashSet<string>();
            // A chunk is downloaded only if it is found neither in an old file nor in the cache.
            foreach (FileEntry sf in stale)
                foreach (string ch in sf.Chunks)
                    if (!sourceMap.ContainsKey(ch) && !File.Exists(Path.Combine(cacheDir, ch)))
                        need.Add(ch);

            long total = 0;
            Dictionary<int, List<ChunkLoc>> byPack = new Dictionary<int, List<ChunkLoc>>();
            foreach (string h in need)
            {
                ChunkLoc c;
                // A needed chunk with no location in the manifest aborts before any download.
                if (!m.Chunks.TryGetValue(h, out c))
                    throw new Exception("Sunucuda parca eksik: " + h.Substring(0, 8));
                List<ChunkLoc> l;
                // Groups needed chunks by pack so each pack is fetched with its own range
                // requests.
                if (!byPack.TryGetValue(c.Pack, out l)) byPack[c.Pack] = l = new List<ChunkLoc>();
                l.Add(c);
                // total starts as the sum of compressed sizes; gaps downloaded between grouped
                // chunks are added per group below.
                total += c.Packed;
            }
            long done = 0;
            Stopwatch sw = Stopwatch.StartNew();

            foreach (KeyValuePair<int, List<ChunkLoc>> kv in byPack)
            {
                PackInfo pk = m.Packs[kv.Key];
                string packUrl = BaseUrl + "/download/" + pk.Tag + "/" + pk.Name;
                // Sorting by offset lets neighbouring chunks be merged into one range.
                List<ChunkLoc> locs = kv.Value.OrderBy(c => c.Offset).ToList();

                int i = 0;
                while (i < locs.Count)
                {
                    int j = i;
                    long groupStart = locs[i].Offset;
                    long end = locs[i].Offset + locs[i].Packed;
                    // Merges the next chunk while the gap after the current end is under 256 KB
                    // and the group spans under 64 MB so far; e.g. chunks at 0 (100 KB) and 150 KB
                    // (50 KB) merge into one request for 0 to 200 KB.
                    while (j + 1 < locs.Count
                        && locs[j + 1].Offset - end < 256 * 1024
                        && end - groupStart < 64L * 1024 * 1024)
                    {
                        j++;
                        end = Math.Max(end, locs[j].Offset + locs[j].Packed);
                    }
                    List<ChunkLoc> group = locs.GetRange(i, j - i + 1);
                    // parcalar arasindaki bosluklar da indirilir: toplama ekle
                    total += end - groupStart - group.Sum(c => c.Packed);

                    // The HTTP range end is inclusive, hence end - 1.
                    DownloadRange(packUrl, groupStart, end - 1,
                        delegate(byte[] data)
                        {
                            foreach (ChunkLoc c in group)
                            {
                                // Chunk position inside the downloaded group buffer; group spans
                                // stay well within int range.
                                int relOff = (int)(c.Offset - groupStart);
                                byte[] raw = Chunker.Inflate(data, relOff, c.Packed, c.Raw);
                                // Each chunk is checked after decompression; a mismatch throws
                                // inside DownloadRange's retry loop and so triggers a fresh
                                // download of the whole range.
                                if (HashBytes(raw) != c.Hash)
                                    throw new IOException("Bozuk parca: " + c.Hash.Substring(0, 8));
                                File.WriteAllBytes(Path.Combine(cacheDir, c.Hash), raw);
                            }
                        },
                        delegate(long got)
                        {
                            // At least 0.5 s of elapsed time is assumed so the very first speed
                            // reading is not huge.
                            double t = Math.Max(0.5, sw.Elapsed.TotalSeconds);
                            double speed = (done + got) / t;
                            double eta = (total - done - got) / Math.Max(1.0, speed);
                            SetStatus("Güncelleme indiriliyor…",
                                string.Format("{0:0.0} / {1:0.0} MB   ({2:0.0} MB/sn, kalan ~{3})",
                                    (done + got) / 1048576.0, total / 1048576.0, speed / 1048576.0, Eta(eta)),
                                0.10 + 0.80 * (done + got) / Math.Max(1.0, total));
                        });
                    // Counts the whole span, gaps included, to match the total increased above.
                    done += end - groupStart;
                    i = j + 1;
                }
            }

            // 4. Dosyalari parcalardan yeniden kur; eski dosya silinmeden once
            //    sonraki dosyalarin ondan alacagi parcalar onbellege yazilir.
            int done2 = 0;
            // Manifest order matters: later files may still need chunks that only exist in the old
            // copy of an earlier file.
            for (int si = 0; si < stale.Count; si++)
            {
                FileEntry f = stale[si];
                done2++;
                SetStatus("Dosyalar kuruluyor (" + done2 + "/" + stale.Count + ")", f.Path, 0.90 + 0.10 * done2 / stale.Count);
                string lp = LocalPath(f.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(lp));
                // Builds into a temporary file so a failure leaves the existing file untouched.
                string tmp = lp + ".yeni";
                // One read stream per old source file, opened on first use and closed in the
                // finally below.
                Dictionary<string, FileStream> srcFs = new Dictionary<string, FileStream>();
                try
                {
                    using (FileStream o = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20))
                    {
                        foreach (string ch in f.Chunks)
                        {
                            string cf = Path.Combine(cacheDir, ch);
                            // Cached chunks take priority over old-file locations, because those
                            // locations may point into a file that was already replaced.
                            if (File.Exists(cf))
                            {
                                byte[] d = File.ReadAllBytes(cf);
                                // A corrupt cached chunk is deleted so the next run downloads it
                                // again.
                                if (HashBytes(d) != ch)
                                {
                                    try { File.Delete(cf); } catch { }
                                    throw new Exception("Bozuk parca silindi, TEKRAR DENE: " + ch.Substring(0, 8));
                                }
                                o.Write(d, 0, d.Length);
                                continue;
                            }
                            Tuple<string, long, int> src;
                            if (!sourceMap.TryGetValue(ch, out src))
                                throw new Exception("Parca bulunamadi: " + ch.Substring(0, 8));
                            FileStream s;
                            if (!srcFs.TryGetValue(src.Item1, out s))
                                srcFs[src.Item1] = s = new FileStream(src.Item1, FileMode.Open, FileAccess.Read, FileShare.Read);
                            byte[] b = new byte[src.Item3];
                            s.Position = src.Item2;
                            int got = 0;
                            // Reads the chunk's bytes from the old file; a short read writes fewer
                            // bytes, which the whole-file hash check below then catches.
                            while (got < b.Length) { int r = s.Read(b, got, b.Length - got); if (r <= 0) break; got += r; }
                            o.Write(b, 0, got);
                        }
                    }
                }
                finally
                {
                    foreach (FileStream fsA in srcFs.Values) fsA.Dispose();
                }
                // Whole-file SHA-1 must match the manifest before the old file is replaced.
                if (Manifest.FileHash(tmp) != f.Hash) { File.Delete(tmp); throw new Exception("Dosya dogrulanamadi: " + f.Path); }
                if (File.Exists(lp))
                {
                    // Collects every chunk still needed by stale files later in the list.
                    HashSet<string> keep = new HashSet<string>();
                    for (int sj = si + 1; sj < stale.Count; sj++)
                        foreach (string oc in stale[sj].Chunks) keep.Add(oc);
                    using (FileStream os = new FileStream(lp, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        foreach (string kch in keep)
                        {
                            Tuple<string, long, int> src;
                            // Only chunks whose recorded source is this old file need saving; the
                            // others are still readable at their source.
                            if (!sourceMap.TryGetValue(kch, out src) || src.Item1 != lp) continue;
                            string cf = Path.Combine(cacheDir, kch);
                            if (File.Exists(cf)) continue;
                            byte[] b = new byte[src.Item3];
                            os.Position = src.Item2; int got = 0;
                            while (got < b.Length) { int r = os.Read(b, got, b.Length - got); if (r <= 0) break; got += r; }
                            File.WriteAllBytes(cf, b);
                        }
                    }
                    // The old file is removed only after its still-needed chunks are in the cache.
                    File.Delete(lp);
                }
                // The index entry uses the new file's write time, so the next run trusts it
                // without rehashing.
                File.Move(tmp, lp);
                FileInfo info = new FileInfo(lp);
                index[f.Path] = new LocalInfo { Size = info.Length, Ticks = info.LastWriteTimeUtc.Ticks, Hash = f.Hash };
            }
            SaveIndex(index);
            // Cache is removed only after every stale file was rebuilt; failure to delete it is
            // ignored.
            try { Directory.Delete(cacheDir, true); } catch { }
        }

        /// <summary>
        /// Downloads bytes from..to inclusive into one buffer, retrying the whole request on any
        /// error, including errors thrown by onData.
        /// </summary>
        static void DownloadRange(string url, long from, long to, Action<byte[]> onData, Action<long> progress)
        {
            // Up to 4 attempts, sleeping 1.5 s, 3 s and 4.5 s between them; the fourth failure is
            // rethrown.
            int attempt = 0;
            while (true)
            {
                try
                {
                    HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                    req.UserAgent = "RALMERIOLauncher";
                    req.AllowAutoRedirect = true;
                    req.Timeout = 30000;
                    req.ReadWriteTimeout = 60000;
                    req.AddRange(from, to);
                    // Inclusive range, e.g. from=100 and to=199 gives 100 bytes.
                    long expect = to - from + 1;
                    byte[] buf = new byte[expect];
                    using (HttpWebResponse res = (HttpWebResponse)req.GetResponse())
                    using (Stream s = res.GetResponseStream())
                    {
                        long got = 0;
                        // sunucu araligi yok sayip tum dosyayi gonderdiyse bastaki baytlari atla
                        if (res.StatusCode == HttpStatusCode.OK && from > 0)
                        {
                            // A 200 response to a ranged request with from > 0 sends the whole
                            // file, so the first from bytes are discarded to reach the range.
                            byte[] junk = new byte[65536];
                            long skip = from;
                            while (skip > 0) { int r = s.Read(junk, 0, (int)Math.Min(junk.Length, skip)); if (r <= 0) break; skip -= r; }
                        }
                        while (got < expect)
                        {
                            // Reads at most 1 MB per call and reports the byte count so far, which
                            // restarts at zero on a retry.
                            int r = s.Read(buf, (int)got, (int)Math.Min(1 << 20, expect - got));
                            if (r <= 0) break;
                            got += r;
                            progress(got);
                        }
                        // A short body counts as a failure and goes through the retry logic.
                        if (got != expect) throw new IOException("Indirme yarida kesildi");
                    }
                    // onData runs only after the full range has arrived and the response is
                    // closed.
                    onData(buf);
                    break;
                }
                catch (Exception)
                {
                    if (++attempt >= 4) throw;
                    Thread.Sleep(1500 * attempt);
                }
            }
        }

        /// <summary>
        /// SHA-1 hex of a whole byte array, using a per-thread hasher created on first use.
        /// </summary>
        static string HashBytes(byte[] b)
        {
            if (tSha1 == null) tSha1 = SHA1.Create();
            return Chunker.Hex(tSha1.ComputeHash(b, 0, b.Length));
        }

        /// <summary>
        /// ThreadStatic gives each thread its own SHA1 instance, since one instance must not be
        /// used by two threads at once.
        /// </summary>
        [ThreadStatic]
        static SHA1 tSha1;

        /// <summary>
        /// Rounds down to whole seconds or minutes, or shows hours with one decimal, e.g. 125 gives
        /// "2 dk" and 5400 gives "1.5 sa".
        /// </summary>
        static string Eta(double sec)
        {
            if (sec < 60) return ((int)sec) + " sn";
            if (sec < 3600) return ((int)(sec / 60)) + " dk";
            return (sec / 3600).ToString("0.0") + " sa";
        }

        public static string DownloadString(string url)
        {
            // Appends a t= parameter with the current ticks, using & if the URL already has a
            // query, so each request has a unique URL and cached copies are bypassed.
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url + (url.Contains("?") ? "&" : "?") + "t=" + DateTime.UtcNow.Ticks);
            req.UserAgent = "RALMERIOLauncher";
            req.AllowAutoRedirect = true;
            req.Timeout = 20000;
            using (WebResponse res = req.GetResponse())
            using (StreamReader sr = new StreamReader(res.GetResponseStream(), Encoding.UTF8))
                return sr.ReadToEnd();
        }
    }
}
