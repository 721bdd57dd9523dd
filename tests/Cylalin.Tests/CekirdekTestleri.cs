/*
 * Unit tests for the patch core: splitting a file into hashed chunks, deflate and inflate round
 * trips, manifest text round trips, and manifest signatures. Each chunk is checked against a SHA-1
 * computed here over the same byte range. Data comes from a seeded generator, so every run sees
 * identical bytes and failures repeat.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Cylalin.Patch;
using Xunit;

namespace Cylalin.Tests
{
    public class CekirdekTestleri
    {
        /// <summary>
        /// A fixed seed gives the same bytes every time, so the updater tests can rebuild identical
        /// source files from (boy, tohum) pairs.
        /// </summary>
        internal static byte[] RastgeleVeri(int boy, int tohum)
        {
            byte[] b = new byte[boy];
            new Random(tohum).NextBytes(b);
            return b;
        }

        [Fact]
        public void Split_ParcalarDosyayiSirayla_ve_SinirlarIcindeKeser()
        {
            string yol = Path.GetTempFileName();
            try
            {
                byte[] veri = RastgeleVeri(4 * 1024 * 1024, 1);
                File.WriteAllBytes(yol, veri);
                List<Chunk> eski = Chunker.Split(yol);
                long beklenen = 0;
                for (int i = 0; i < eski.Count; i++)
                {
                    Chunk c = eski[i];
                    Assert.Equal(beklenen, c.Offset);
                    // The last chunk is exempt from the bounds because whatever remains at the end
                    // of the file may be shorter than MinSize.
                    if (i < eski.Count - 1) Assert.InRange(c.Length, Chunker.MinSize, Chunker.MaxSize);
                    // Hash must equal Chunker.Hex of the SHA-1 over exactly the chunk's own byte
                    // range.
                    Assert.Equal(Chunker.Hex(SHA1.HashData(veri.AsSpan((int)c.Offset, c.Length))), c.Hash);
                    beklenen += c.Length;
                }
                // Offsets must run contiguously from 0, and the lengths must add up to the file
                // size, so there are no gaps or overlaps.
                Assert.Equal(veri.Length, beklenen);

                // ortadaki birkac bayt degisince yalniz cevresindeki parcalar degisir
                for (int i = 0; i < 4; i++) veri[veri.Length / 2 + i] ^= 0xFF;
                File.WriteAllBytes(yol, veri);
                HashSet<string> eskiler = new HashSet<string>(eski.Select(c => c.Hash));
                // After the 4-byte edit, at least one and at most two chunk hashes may be new;
                // this is what lets the updater fetch only changed chunks.
                Assert.InRange(Chunker.Split(yol).Count(c => !eskiler.Contains(c.Hash)), 1, 2);

                File.WriteAllBytes(yol, new byte[0]);
                // An empty file must yield no chunks at all, not one zero-length chunk.
                Assert.Empty(Chunker.Split(yol));
            }
            finally { File.Delete(yol); }
        }

        [Fact]
        public void DeflateInflate_GeriVerir_EksikVerideHataAtar()
        {
            byte[] veri = RastgeleVeri(100000, 2);
            // Deflate takes a buffer plus a byte count, the same (data, length) pair that Split
            // hands to its callback.
            byte[] paket = Chunker.Deflate(veri, veri.Length);
            Assert.Equal(veri, Chunker.Inflate(paket, 0, paket.Length, veri.Length));
            // Asking for one byte more than was packed must throw IOException rather than return a
            // short or padded array.
            Assert.Throws<IOException>(() => Chunker.Inflate(paket, 0, paket.Length, veri.Length + 1));
        }

        [Fact]
        public void Manifest_YazilipOkununcaAyniKalir()
        {
            // The notes contain a newline and Turkish letters, which checks that multi-line
            // non-ASCII text survives Write and Parse.
            Manifest m = new Manifest { Version = 7, Exe = "ALAZ.exe", Notes = "Yeni sürüm\nÇığ, şölen, ğ" };
            m.Packs.Add(new PackInfo { Tag = "v7", Name = "paket0.bin", Size = 1234 });
            m.Chunks["aa"] = new ChunkLoc { Hash = "aa", Pack = 0, Offset = 10, Packed = 20, Raw = 30 };
            m.Chunks["bb"] = new ChunkLoc { Hash = "bb", Pack = 0, Offset = 30, Packed = 5, Raw = 6 };
            // The path has a space and a dotless ı for the same reason. The empty file has no
            // chunks and must come back with an empty list.
            m.Files.Add(new FileEntry { Path = "ALAZ_Data/kayıt dosyası.dat", Size = 36, Hash = "ff", Chunks = { "aa", "bb" } });
            m.Files.Add(new FileEntry { Path = "bos.txt", Size = 0, Hash = "ee" });

            Manifest g = Manifest.Parse(m.Write());
            Assert.Equal(7, g.Version);
            Assert.Equal("ALAZ.exe", g.Exe);
            Assert.Equal(m.Notes, g.Notes);
            PackInfo p = Assert.Single(g.Packs);
            // The values are compared as object arrays, so Size must come back as a long (1234L),
            // not an int.
            Assert.Equal(new object[] { "v7", "paket0.bin", 1234L }, new object[] { p.Tag, p.Name, p.Size });
            Assert.Equal(2, g.Chunks.Count);
            ChunkLoc c = g.Chunks["bb"];
            Assert.Equal(new object[] { "bb", 0, 30L, 5, 6 }, new object[] { c.Hash, c.Pack, c.Offset, c.Packed, c.Raw });
            Assert.Equal(2, g.Files.Count);
            Assert.Equal("ALAZ_Data/kayıt dosyası.dat", g.Files[0].Path);
            Assert.Equal(36, g.Files[0].Size);
            Assert.Equal("ff", g.Files[0].Hash);
            Assert.Equal(new[] { "aa", "bb" }, g.Files[0].Chunks);
            Assert.Equal("bos.txt", g.Files[1].Path);
            Assert.Empty(g.Files[1].Chunks);
        }

        [Fact]
        public void YamaImza_DogruImzayiKabul_DigerleriniReddeder()
        {
            string gizli, acik;
            YamaImza.YeniAnahtar(out gizli, out acik);
            string metin = "CYLALIN-MANIFEST 1\r\nversion 3\r\n";
            string imza = YamaImza.Imzala(metin, gizli);

            Assert.True(YamaImza.Dogrula(metin, imza, acik));
            // A signature made over CRLF text must still verify over the LF form of the same text.
            Assert.True(YamaImza.Dogrula(metin.Replace("\r\n", "\n"), imza, acik));
            Assert.False(YamaImza.Dogrula(metin.Replace("3", "4"), imza, acik));
            // Malformed base64 and an empty public key must return false, not throw.
            Assert.False(YamaImza.Dogrula(metin, "base64 degil!", acik));
            Assert.False(YamaImza.Dogrula(metin, imza, ""));
            // launcher'a gomulu anahtar baska anahtarla yapilan imzayi reddeder
            Assert.True(YamaImza.Etkin);
            // The two-argument overload checks against the key built into the launcher, so a
            // signature from a freshly generated key must fail.
            Assert.False(YamaImza.Dogrula(metin, imza));
        }
    }
}
