/*
 * Turns the JSON printed by gdalinfo -json into a Bilgi holding size, band count, first band type,
 * geotransform, driver and WKT, and derives from them the raster kind and a short
 * coordinate-system label. Coz fills a field only when its key is present with the expected shape,
 * so anything absent keeps its default: zero sizes, empty strings, a null Gt.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace DRALETO.RasterCevirici
{
    /// <summary>gdalinfo -json çıktısından okunanlar.</summary>
    sealed class Bilgi
    {
        public int En, Boy;
        public int BantSayisi;               // GDAL "bands"
        public string BantTuru = "";         // ilk bant "type"
        public double PikselX, PikselY;      // |gt[1]|, |gt[5]|
        public double[] Gt;                  // orijin + piksel/dönüşüm
        public string Surucu = "";
        public string Wkt = "";              // coordinateSystem.wkt

        public bool KoordinatVar => Wkt.Length > 0;
        /// <summary>
        /// Grey and colour 8-bit images count as orthophotos. Two-band rasters and multi-band
        /// non-Byte rasters are neither Ortofoto nor Dem; Cevir branches on Dem alone, so they take
        /// the orthophoto path.
        /// </summary>
        public bool Ortofoto => (BantSayisi >= 3 && BantTuru == "Byte") || (BantSayisi == 1 && BantTuru == "Byte");
        public bool Dem => BantSayisi == 1 && BantTuru != "Byte"; // Float32/Float64/Int16/UInt16/Int32

        /// <summary>Durum çubuğunda gösterilen sistem adı: "TUREF / TM36 · EPSG:5256".</summary>
        public string SistemAdi
        {
            get
            {
                // BOUNDCRS ise SOURCECRS bölümü kullanılır.
                string s = Wkt;
                // 10 is the length of "SOURCECRS[", so the cut keeps only the source CRS body and
                // the name regex can anchor at its start; an empty Wkt yields "".
                int i = s.IndexOf("SOURCECRS[", StringComparison.Ordinal), j = s.IndexOf("TARGETCRS[", StringComparison.Ordinal);
                if (s.TrimStart().StartsWith("BOUNDCRS", StringComparison.Ordinal) && i >= 0 && j > i) s = s.Substring(i + 10, j - i - 10);
                var ad = Regex.Match(s, "^\\s*(?:PROJCRS|GEOGCRS|PROJCS|GEOGCS)\\[\"([^\"]+)\"");
                // The last EPSG ID is used, so IDs nested earlier in the text are passed over;
                // name "TUREF / TM36" with last ID 5256 gives "TUREF / TM36 · EPSG:5256".
                var ids = Regex.Matches(s, "ID\\[\"EPSG\",(\\d+)\\]");
                string sonuc = ad.Success ? ad.Groups[1].Value : "";
                if (ids.Count > 0) sonuc += (sonuc.Length > 0 ? " · " : "") + "EPSG:" + ids[ids.Count - 1].Groups[1].Value;
                return sonuc;
            }
        }

        public static Bilgi Coz(string json)
        {
            // JavaScriptSerializer returns JSON objects as Dictionary<string, object> and arrays
            // as ArrayList, which the type tests below rely on.
            var ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 256 };
            var kok = ser.Deserialize<Dictionary<string, object>>(json);
            var b = new Bilgi();
            if (kok.TryGetValue("size", out object sz) && sz is ArrayList sa && sa.Count == 2)
            { b.En = Convert.ToInt32(sa[0]); b.Boy = Convert.ToInt32(sa[1]); }
            if (kok.TryGetValue("driverShortName", out object sd)) b.Surucu = Convert.ToString(sd);
            if (kok.TryGetValue("geoTransform", out object gt) && gt is ArrayList ga && ga.Count == 6)
            {
                // Without a six-element geoTransform, Gt stays null and both pixel sizes stay 0,
                // which PikselYazi shows as "?".
                b.Gt = ga.Cast<object>().Select(Convert.ToDouble).ToArray();
                b.PikselX = Math.Abs(b.Gt[1]);
                b.PikselY = Math.Abs(b.Gt[5]);
            }
            if (kok.TryGetValue("coordinateSystem", out object cs) && cs is Dictionary<string, object> csd
                && csd.TryGetValue("wkt", out object wkt)) b.Wkt = Convert.ToString(wkt) ?? "";
            if (kok.TryGetValue("bands", out object bs) && bs is ArrayList ba)
            {
                b.BantSayisi = ba.Count;
                if (ba.Count > 0 && ba[0] is Dictionary<string, object> b0 && b0.TryGetValue("type", out object t))
                    b.BantTuru = Convert.ToString(t);
            }
            return b;
        }
    }
}
