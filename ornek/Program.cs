/*
 * Updates an installation's game folder from a version server in the same order the launcher uses.
 * It resolves the game folder, fetches and prints the manifest, and reconciles an old-named game
 * with the manifest's exe. It then runs the updater and removes leftovers of the old game. Exit
 * code 2 means wrong arguments, 1 means an exception (its message is printed), and 0 means
 * success.
 */
using System;
using System.IO;
using System.Linq;
using Cylalin.Launcher;
using Cylalin.Patch;

namespace Cylalin.Ornek
{
    // Ornek: bir kurulumun oyun klasorunu surum sunucusundan, launcher'in
    // yaptigi sirayla gunceller.
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.WriteLine("kullanim: dotnet run --project ornek -- <kurulum klasoru> <surum sunucusu adresi>");
                return 2;
            }
            try
            {
                string oyunDir = LauncherGoc.OyunKlasoru(args[0]);
                Manifest m = Updater.FetchManifest(args[1]);
                Console.WriteLine("Sürüm " + m.Version + ": " + m.Notes);
                // The size lookup returns the manifest's size for a relative path, or -1 when the
                // manifest lists no such file.
                Yaz(LauncherGoc.OyunAdiniDegistir(oyunDir, m.Exe, delegate(string yol)
                {
                    FileEntry f = m.Files.Find(x => x.Path == yol);
                    return f != null ? f.Size : -1;
                }));
                // son holds the last printed stage, so each stage is printed once however often
                // the progress callback fires; the other two callback arguments are ignored.
                string son = null;
                new Updater(oyunDir, args[1], delegate(string s, string d, double f)
                {
                    if (s != son) Console.WriteLine(son = s);
                }).Run(m);
                // Runs after Run so the new exe already exists; the launcher tests show cleanup
                // does nothing until it does.
                Yaz(LauncherGoc.EskiOyunKalintisiniSil(oyunDir, m.Exe, m.Files.Select(f => f.Path)));
                Console.WriteLine("Oyun: " + Path.Combine(oyunDir, m.Exe));
                return 0;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return 1;
            }
        }

        static void Yaz(string rapor)
        {
            // The launcher helpers return null when they had nothing to do, and then nothing is
            // printed.
            if (rapor != null) Console.WriteLine(rapor);
        }
    }
}
