using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace DRALETO.RasterCevirici
{
    /// <summary>GDAL araçlarının okuyabildiği (ascii) yollar ve geçici klasörler.</summary>
    static class Yol
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        static extern uint GetShortPathName(string uzun, StringBuilder kisa, uint boy);

        /// <summary>Yalnız ascii karakter varsa yolun kendisi, yoksa null.</summary>
        public static string Ascii(string yol) => yol.All(c => c < 128) ? yol : null;

        /// <summary>
        /// The path itself when ascii; on Windows its 8.3 short name when that is ascii; else null.
        /// </summary>
        public static string OkumaYolu(string yol)
        {
            if (Ascii(yol) != null) return yol;
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) return null;
            var kisa = new StringBuilder(1024);
            return GetShortPathName(yol, kisa, (uint)kisa.Capacity) > 0 ? Ascii(kisa.ToString()) : null;
        }

        /// <summary>
        /// Inside the output folder when its path is ascii, so the final move stays on one drive;
        /// else under the system's temporary folder.
        /// </summary>
        public static string GeciciKlasor(string klasor)
        {
            string k = Path.Combine(Ascii(klasor) ?? Path.GetTempPath(), "~draleto_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(k);
            return k;
        }

        /// <summary>Kaynağı uzantısı korunarak ascii bir adla klasöre kopyalar.</summary>
        public static string GeciciKopya(string kaynak, string klasor)
        {
            string k = Path.Combine(klasor, "kaynak" + Path.GetExtension(kaynak));
            File.Copy(kaynak, k, true);
            return k;
        }

        public static void Sil(string klasor)
        {
            // Called from a finally; a folder that cannot be deleted is left behind.
            try { Directory.Delete(klasor, true); } catch { }
        }
    }
}
