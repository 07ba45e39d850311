/*
 * Derives a coordinate system from a .dre text file beside the raster when the raster has none.
 * Oku keeps key=value lines of the [ProjectionParams] section; a positive EPSGCode wins outright,
 * otherwise transverse Mercator parameters (Projeksiyon=3) are matched to a TUREF TM EPSG code or
 * turned into a PROJ string. When nothing fits, the result holds only a warning and a null Srs,
 * and Cevir moves on to the typed EPSG code.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace DRALETO.RasterCevirici
{
    /// <summary>
    /// Kaynak dosya koordinat sistemi tanımlamıyorsa aynı adlı bir .dre dosyası
    /// okunur: [ProjectionParams] EPSGCode= ya da
    /// Projeksiyon=3 + Param0/1/2/4/6/7 + Zone.
    /// </summary>
    static class Dre
    {
        public sealed class Sonuc { public string Srs; public string Ad; public string Uyari; }

        /// <summary>
        /// Same folder and base name: "D:\a\pafta.tif" looks for "D:\a\pafta.dre".
        /// </summary>
        public static string YolBul(string raster) =>
            File.Exists(Path.ChangeExtension(raster, ".dre")) ? Path.ChangeExtension(raster, ".dre") : null;

        public static Sonuc Oku(string dre)
        {
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Missing or unparsable values read as 0, which the checks below treat as absent; Tam
            // rounds to the nearest integer.
            double Sayi(string a) => double.TryParse(d.ContainsKey(a) ? d[a] : "",
                NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : 0;
            int Tam(string a) => (int)Math.Round(Sayi(a));
            string bolum = "";
            Encoding enc;
            // Code page 1254 when the runtime provides it, else the system default encoding.
            try { enc = Encoding.GetEncoding(1254); } catch { enc = Encoding.Default; }
            foreach (string h in File.ReadAllLines(dre, enc))
            {
                string s = h.Trim();
                // A header line sets the current section; lines before the first header and in
                // other sections are ignored, and a repeated key keeps its last value.
                if (s.StartsWith("[") && s.EndsWith("]")) { bolum = s.Substring(1, s.Length - 2); continue; }
                if (bolum.Equals("ProjectionParams", StringComparison.OrdinalIgnoreCase))
                {
                    int e = s.IndexOf('=');
                    if (e > 0) d[s.Substring(0, e).Trim()] = s.Substring(e + 1).Trim();
                }
            }
            if (Tam("EPSGCode") > 0) return new Sonuc { Srs = "EPSG:" + Tam("EPSGCode"), Ad = "EPSG:" + Tam("EPSGCode") + " (DRE)" };

            int pr = Tam("Projeksiyon"), datum = Tam("DatumEPSGCode");
            double param0 = Sayi("Param0"), param1 = Sayi("Param1"), param2 = Sayi("Param2");
            double X0 = Sayi("Param6"), Y0 = Sayi("Param7"), orta = OrtaMeridyen(Sayi("Param4"));
            // With no usable Param4, Zone is read directly as the central meridian in degrees.
            if (orta == 0) orta = Tam("Zone");
            if (pr != 3 || orta == 0 || param0 == 0)
                return new Sonuc { Uyari = Dil.T("DRE'deki projeksiyon tanınmadı; EPSG kodunu elle girin.", "The projection in the DRE was not recognised; enter the EPSG code.") };

            bool wgs = Math.Abs(param0 - 6378137) < .01 && Math.Abs(param1 - 6356752.314) < .01;
            bool tuframe = Math.Abs(param2 - 1) < 1e-9 && Math.Abs(X0 - 500000) < .01 && Y0 == 0;
            int zone = (int)Math.Round(orta);
            // A WGS84 ellipsoid, scale 1, false easting 500000, zero false northing and a whole
            // meridian from 27 to 45 in steps of 3 map upward from EPSG 5253: meridian 33 gives
            // 5253 + 2 = 5255, "TUREF / TM33 (DRE)".
            if (wgs && tuframe && Math.Abs(orta - zone) < 1e-9 && zone >= 27 && zone <= 45 && (zone - 27) % 3 == 0
                && (datum == 1057 || datum == 0))
                return new Sonuc { Srs = "EPSG:" + (5253 + (zone - 27) / 3), Ad = "TUREF / TM" + zone + " (DRE)" };

            // Any other transverse Mercator becomes a PROJ string; only the WGS84 ellipsoid gets a
            // zero +towgs84, every other one carries the datum warning.
            var inv = CultureInfo.InvariantCulture;
            // A scale of 0 is treated as 1.
            string proj = string.Format(inv,
                "+proj=tmerc +lat_0=0 +lon_0={0} +k={1} +x_0={2} +y_0={3} +a={4} +b={5} {6}+units=m +no_defs",
                orta, param2 == 0 ? 1 : param2, X0, Y0, param0, param1,
                wgs ? "+towgs84=0,0,0 " : "");
            return new Sonuc
            {
                Srs = proj,
                Ad = string.Format(inv, "TM{0} (DRE)", orta),
                Uyari = wgs ? null : Dil.T("DRE'deki datumun WGS84 dönüşümü bilinmiyor; altlıkta birkaç yüz metre kayma olabilir.",
                                           "The DRE datum has no known WGS84 transformation; the basemap may be offset by a few hundred metres.")
            };
        }

        /// <summary>Param4 (DDMMSSss) -> ondalık derece; 0 ya da negatifse 0.</summary>
        static double OrtaMeridyen(double p4)
        {
            // Reads the value as DDMMSSss: 27302500 gives 27° + 30′ + 25.00″ ≈ 27.50694; 33000000
            // gives 33.
            if (p4 <= 0) return 0;
            double der = Math.Floor(p4 / 1e6);
            double dk = Math.Floor(p4 / 1e4) % 100;
            double s = (p4 % 1e4) / 100.0;
            return der + dk / 60.0 + s / 3600.0;
        }
    }
}
