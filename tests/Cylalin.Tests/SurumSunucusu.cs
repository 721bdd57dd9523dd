/*
 * An HttpListener on a background thread serves files from Klasor, and Yayinla builds versions
 * into that same folder, so tests publish and download through one object. Sunulan is added to
 * atomically on the listener thread and read or reset on the test thread. Dispose closes the
 * listener, which ends the serving loop, and then removes the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Cylalin.Patch;

namespace Cylalin.Tests
{
    // Testler icin surum sunucusu: 127.0.0.1'de bos bir portta bir klasoru sunar,
    // "Range: bytes=a-b" istegine 206 ile o baytlari verir (AraligiYokSay ise 200 ile
    // tum dosyayi) ve sundugu baytlari sayar.
    public class SurumSunucusu : IDisposable
    {
        public readonly string Klasor = Path.Combine(Path.GetTempPath(), "cylalin-sunucu-" + Guid.NewGuid().ToString("N"));
        public readonly string Adres;
        public bool AraligiYokSay;
        public long Sunulan;
        readonly HttpListener dinleyici = new HttpListener();

        public SurumSunucusu()
        {
            // Binding port 0 lets the OS pick a free port, whose number is then handed to
            // HttpListener.
            TcpListener t = new TcpListener(IPAddress.Loopback, 0);
            t.Start();
            Adres = "http://127.0.0.1:" + ((IPEndPoint)t.LocalEndpoint).Port;
            t.Stop();
            dinleyici.Prefixes.Add(Adres + "/");
            dinleyici.Start();
            new Thread(Dinle) { IsBackground = true }.Start();
        }

        void Dinle()
        {
            while (true)
            {
                HttpListenerContext c;
                // GetContext throws once Dispose closes the listener, and that ends the thread.
                try { c = dinleyici.GetContext(); }
                catch { return; }
                // Errors while answering are swallowed so one request cannot stop the loop, and
                // every response is closed either way.
                try { Yanitla(c); } catch { }
                try { c.Response.Close(); } catch { }
            }
        }

        void Yanitla(HttpListenerContext c)
        {
            // The request path is unescaped, so names with spaces or Turkish letters map to real
            // files under Klasor.
            string yol = Path.Combine(Klasor, Uri.UnescapeDataString(c.Request.Url.AbsolutePath).TrimStart('/'));
            if (!File.Exists(yol)) { c.Response.StatusCode = 404; return; }
            byte[] veri = File.ReadAllBytes(yol);
            int bas = 0, son = veri.Length - 1;
            string aralik = c.Request.Headers["Range"];
            if (aralik != null && !AraligiYokSay)
            {
                // Only the "bytes=a-b" form with both ends is parsed, and the end is clamped to
                // the last byte. For a 10-byte file, "bytes=4-99" sends bytes 4 to 9 (6 bytes)
                // with Content-Range "bytes 4-9/10".
                string[] p = aralik.Substring("bytes=".Length).Split('-');
                bas = int.Parse(p[0]);
                son = Math.Min(son, int.Parse(p[1]));
                c.Response.StatusCode = 206;
                c.Response.AddHeader("Content-Range", "bytes " + bas + "-" + son + "/" + veri.Length);
            }
            // Without a Range header, or with AraligiYokSay set, bas is 0 and son is the last
            // index, so the whole file goes out with the default 200.
            c.Response.ContentLength64 = son - bas + 1;
            // Only bytes actually sent are counted, which is what the tests compare against pack
            // sizes.
            Interlocked.Add(ref Sunulan, son - bas + 1);
            c.Response.OutputStream.Write(veri, bas, son - bas + 1);
        }

        // Yayinci gibi: kaynak klasordeki dosyalari parcalar, oncekinde olmayan
        // parcalari download/<tag>/ altindaki yeni bir pakete yazar ve surum
        // listesini latest/download/manifest.txt olarak koyar.
        public Manifest Yayinla(string kaynak, int surum, string tag, Manifest onceki)
        {
            Manifest m = new Manifest { Version = surum, Notes = "Sürüm " + surum };
            if (onceki != null)
            {
                // Earlier packs and chunk locations are copied, so unchanged chunks keep pointing
                // into older packs.
                m.Packs.AddRange(onceki.Packs);
                foreach (KeyValuePair<string, ChunkLoc> kv in onceki.Chunks) m.Chunks[kv.Key] = kv.Value;
            }
            // The new pack's index is the count of earlier packs: with one earlier pack it is
            // paket1.bin at index 1.
            PackInfo pk = new PackInfo { Tag = tag, Name = "paket" + m.Packs.Count + ".bin" };
            string paketYolu = Path.Combine(Klasor, "download", tag, pk.Name);
            Directory.CreateDirectory(Path.GetDirectoryName(paketYolu));
            using (FileStream paket = File.Create(paketYolu))
            {
                // Ordinal sorting fixes the file order regardless of how the file system lists
                // entries.
                foreach (string f in Directory.GetFiles(kaynak, "*", SearchOption.AllDirectories).OrderBy(x => x, StringComparer.Ordinal))
                {
                    FileEntry fe = new FileEntry { Path = Path.GetRelativePath(kaynak, f).Replace('\\', '/'),
                        Size = new FileInfo(f).Length, Hash = Manifest.FileHash(f) };
                    List<byte[]> sikisik = new List<byte[]>();
                    // Compressed blocks are collected in callback order, so sikisik[i] is expected
                    // to line up with parcalar[i].
                    List<Chunk> parcalar = Chunker.Split(f, delegate(long ofs, byte[] veri, int boy) { sikisik.Add(Chunker.Deflate(veri, boy)); });
                    for (int i = 0; i < parcalar.Count; i++)
                    {
                        fe.Chunks.Add(parcalar[i].Hash);
                        // A chunk already known, from an earlier version or earlier in this one,
                        // is listed for the file but not written again.
                        if (m.Chunks.ContainsKey(parcalar[i].Hash)) continue;
                        m.Chunks[parcalar[i].Hash] = new ChunkLoc { Hash = parcalar[i].Hash, Pack = m.Packs.Count,
                            Offset = paket.Position, Packed = sikisik[i].Length, Raw = parcalar[i].Length };
                        paket.Write(sikisik[i], 0, sikisik[i].Length);
                    }
                    m.Files.Add(fe);
                }
                // The pack is recorded with its final length even when every chunk was already
                // known and nothing was written.
                pk.Size = paket.Length;
            }
            m.Packs.Add(pk);
            string metin = m.Write();
            Directory.CreateDirectory(Path.Combine(Klasor, "latest", "download"));
            // The manifest is published without a .sig file; the signature test writes one itself.
            File.WriteAllText(Path.Combine(Klasor, "latest", "download", "manifest.txt"), metin);
            // The written text is parsed back, so callers get exactly what a client reading
            // manifest.txt would see.
            return Manifest.Parse(metin);
        }

        public void Dispose()
        {
            dinleyici.Close();
            try { Directory.Delete(Klasor, true); } catch { }
        }
    }
}
