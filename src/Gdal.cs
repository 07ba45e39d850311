/*
 * Runs the bundled GDAL executables from the gdal folder beside the program. Hazirla must succeed
 * first, since it sets Klasor, which Calistir uses for the executable path, working folder and
 * environment. Calistir starts a tool without a shell, reads stderr and stdout at once, turns
 * GDAL's dotted progress on stdout into fractions, kills the process on cancellation and raises
 * GdalHata on a non-zero exit code. BilgiAl chains Calistir with Bilgi.Coz to read a raster's
 * metadata.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace DRALETO.RasterCevirici
{
    /// <summary>Çalıştırılan yardımcının hata koduyla biten işlemi.</summary>
    sealed class GdalHata : Exception
    {
        public GdalHata(string m) : base(m) { }
    }

    static class Gdal
    {
        public static string Klasor;

        /// <summary>gdal klasörünü bulur, yolu ascii mi diye bakar.</summary>
        public static string Hazirla()
        {
            // Returns null on success or a message for the operator; Klasor is set only past the
            // first check.
            string k = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "gdal");
            if (!File.Exists(Path.Combine(k, "gdal_translate.exe")))
                return Dil.T("gdal klasörü bulunamadı. Zip'in tamamını açıp programı oradan çalıştırın.",
                             "The gdal folder is missing. Extract the whole zip and run the program from there.");
            // Klasor stays null when Yol.Ascii returns null, and the folder-path message is
            // returned.
            Klasor = Yol.Ascii(k);
            if (Klasor == null)
                return Dil.T("Program, yolunda Türkçe ya da özel karakter olmayan bir klasöre açılmalı (ör. C:\\DRALETO\\CyveRix).",
                             "Extract the program into a folder whose path has no special characters (e.g. C:\\DRALETO\\CyveRix).");
            return null;
        }

        /// <summary>
        /// GDAL CLI çalıştırır. Çıkış kodu 0 değilse stderr içeriğiyle biter.
        /// Argümanlar kabuksız (Process.Arguments).
        /// </summary>
        public static async Task<string> Calistir(string exe, IList<string> args,
            Action<double> ilerleme, CancellationToken ct)
        {
            var psi = new ProcessStartInfo(Path.Combine(Klasor, exe), ArgBirlestir(args))
            {
                UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Klasor,
                RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8,
            };
            // PATH: gdal + sistem
            string sys = Environment.GetFolderPath(Environment.SpecialFolder.System);
            // PATH is replaced, not extended, so DLLs load only from the gdal folder and the
            // Windows system folders.
            psi.EnvironmentVariables["PATH"] = Klasor + ";" + sys + ";" + Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            // Plugin drivers are not loaded; data and PROJ files come from the bundled folders and
            // PROJ does not fetch grids over the network.
            psi.EnvironmentVariables["GDAL_DRIVER_PATH"] = "disable";
            psi.EnvironmentVariables["GDAL_DATA"] = Path.Combine(Klasor, "data");
            psi.EnvironmentVariables["PROJ_DATA"] = psi.EnvironmentVariables["PROJ_LIB"] = Path.Combine(Klasor, "proj");
            psi.EnvironmentVariables["PROJ_NETWORK"] = "OFF";
            psi.EnvironmentVariables["GDAL_NUM_THREADS"] = "ALL_CPUS";
            psi.EnvironmentVariables["GDAL_CACHEMAX"] = "1024";
            // Olmamalı: driver kısıtlama, hata ayıklama çıkışı, python ayarı
            foreach (string v in new[] { "GDAL_SKIP", "CPL_DEBUG", "PYTHONHOME", "PYTHONPATH" })
                psi.EnvironmentVariables.Remove(v);
            // No .aux.xml sidecars are written next to inputs.
            psi.EnvironmentVariables["GDAL_PAM_ENABLED"] = "NO";

            using (var p = new Process { StartInfo = psi })
            {
                p.Start();
                var err = new StringBuilder();
                // Both pipes are drained concurrently so a tool that fills one of them does not
                // block waiting for a reader.
                var hataOku = Task.Run(() => { string s; while ((s = p.StandardError.ReadLine()) != null) lock (err) err.AppendLine(s); });

                // ilerleme: stdout'a "0...10...20" basan işlemler
                var cikti = new StringBuilder();
                var ciktiOku = Task.Run(() =>
                {
                    var buf = new char[512];
                    var sayi = new StringBuilder();
                    int n;
                    // Output is kept in full for callers such as gdalinfo -json; progress parsing
                    // is skipped when no callback is given.
                    while ((n = p.StandardOutput.Read(buf, 0, buf.Length)) > 0)
                    {
                        cikti.Append(buf, 0, n);
                        if (ilerleme == null) continue;
                        for (int i = 0; i < n; i++)
                        {
                            char c = buf[i];
                            if (char.IsDigit(c)) sayi.Append(c);
                            else
                            {
                                // A run of digits ends at '.' or ' ' and, if at most 100, is
                                // reported as a fraction: "0...10...20" gives 0, 0.1, 0.2. Digits
                                // split across two reads still join because sayi outlives each
                                // read; the callback runs on this background thread.
                                if (sayi.Length > 0 && (c == '.' || c == ' '))
                                    if (int.TryParse(sayi.ToString(), out int v) && v <= 100) ilerleme(v / 100.0);
                                sayi.Clear();
                            }
                        }
                    }
                });

                // On cancellation the process is killed; once the streams finish,
                // ThrowIfCancellationRequested raises OperationCanceledException before the exit
                // code is looked at.
                using (ct.Register(() => { try { if (!p.HasExited) p.Kill(); } catch { } }))
                {
                    await Task.Run(() => p.WaitForExit()).ConfigureAwait(false);
                    await Task.WhenAll(hataOku, ciktiOku).ConfigureAwait(false);
                }
                ct.ThrowIfCancellationRequested();
                if (p.ExitCode != 0)
                {
                    string s = err.ToString().Trim();
                    // The message starts with the tool name, e.g. "gdal_translate: " followed by
                    // stderr, or by the exit code when stderr was empty.
                    throw new GdalHata(Path.GetFileNameWithoutExtension(exe) + ": " + (s.Length > 0 ? s : Dil.T("çıkış kodu ", "exit code ") + p.ExitCode));
                }
                return cikti.ToString();
            }
        }

        public static async Task<Bilgi> BilgiAl(string yol, CancellationToken ct)
        {
            // -nomd and -noct leave metadata and colour tables out of the JSON.
            string json = await Calistir("gdalinfo.exe", new[] { "-json", "-nomd", "-noct", yol }, null, ct).ConfigureAwait(false);
            return Bilgi.Coz(json);
        }

        static string ArgBirlestir(IEnumerable<string> args) => string.Join(" ", args.Select(Tirnak));

        /// <summary>Windows argüman tırnaklaması (CreateProcess kuralları).</summary>
        static string Tirnak(string a)
        {
            // Non-empty arguments without space, tab or quote pass unchanged; others are quoted.
            // Backslashes are counted and doubled only before a quote or the closing quote: C:\a
            // b\ becomes "C:\a b\\", and an empty string becomes "".
            if (a.Length > 0 && a.IndexOfAny(new[] { ' ', '\t', '"' }) < 0) return a;
            var sb = new StringBuilder("\"");
            int ters = 0;
            foreach (char c in a)
            {
                if (c == '\\') ters++;
                else if (c == '"') { sb.Append('\\', ters * 2 + 1).Append('"'); ters = 0; }
                else { sb.Append('\\', ters).Append(c); ters = 0; }
            }
            return sb.Append('\\', ters * 2).Append('"').ToString();
        }
    }
}
