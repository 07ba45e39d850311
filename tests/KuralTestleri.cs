/*
 * Checks, without running GDAL, how a .dre file becomes a coordinate system and how gdalinfo JSON
 * becomes raster facts. Oku writes a .dre with a decoy EPSGCode under [Genel] and reads it back.
 * Json builds a minimal gdalinfo document. Every message asserted is English, because Dil.En is
 * set in the constructor.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace DRALETO.RasterCevirici.Testler
{
    /// <summary>GDAL gerektirmeyen kurallar: .dre okuma ve gdalinfo JSON çözümü.</summary>
    public class KuralTestleri : IDisposable
    {
        readonly string klasor = Path.Combine(Path.GetTempPath(), "kural_" + Guid.NewGuid().ToString("N"));

        public KuralTestleri() { Directory.CreateDirectory(klasor); Dil.En = true; }
        public void Dispose() => Directory.Delete(klasor, true);

        Dre.Sonuc Oku(string parametreler)
        {
            string yol = Path.Combine(klasor, Guid.NewGuid().ToString("N") + ".dre");
            // ";" separates keys in the test strings and is turned into newlines. The
            // EPSGCode=9999 under [Genel] never shows up in any result, so only [ProjectionParams]
            // keys count.
            File.WriteAllText(yol, "[Genel]\nEPSGCode=9999\n[ProjectionParams]\n" + parametreler.Replace(";", "\n"));
            return Dre.Oku(yol);
        }

        const string Wgs = "Projeksiyon=3;Param0=6378137;Param1=6356752.314;Param2=1;Param6=500000;Param7=0;";

        [Fact]
        public void DreEpsgKoduHerSeyiEzer()
        {
            // An EPSGCode inside [ProjectionParams] wins over the projection parameters and gives
            // no warning.
            var d = Oku(Wgs + "Param4=36000000;EPSGCode=32636");
            Assert.Equal("EPSG:32636", d.Srs);
            Assert.Null(d.Uyari);
        }

        [Fact]
        public void DreTuref3DerecelikDilimleriEpsgKodunaGider()
        {
            Assert.Equal("EPSG:5256", Oku(Wgs + "Param4=36000000").Srs);
            Assert.Equal("EPSG:5254", Oku(Wgs + "Zone=30").Srs);
        }

        [Fact]
        public void DreBaskaTmProjStringVerir()
        {
            // 27°30' is no 3° zone.
            var d = Oku(Wgs + "Param4=27300000");
            Assert.StartsWith("+proj=tmerc +lat_0=0 +lon_0=27.5 +k=1 +x_0=500000 +y_0=0 +a=6378137", d.Srs);
            Assert.Contains("+towgs84=0,0,0", d.Srs);
            Assert.Null(d.Uyari);

            // With the other ellipsoid values, the string has no towgs84 and a warning is set.
            var ed50 = Oku("Projeksiyon=3;Param0=6378388;Param1=6356911.946;Param2=1;Param4=33000000;Param6=500000;Param7=0");
            Assert.Contains("+lon_0=33 ", ed50.Srs);
            Assert.DoesNotContain("towgs84", ed50.Srs);
            Assert.NotNull(ed50.Uyari);
        }

        [Fact]
        public void DreTaninmayanProjeksiyonUyariVerir()
        {
            // An unknown projection number gives no Srs and only a warning.
            var d = Oku("Projeksiyon=1;Param0=6378137;Param4=36000000");
            Assert.Null(d.Srs);
            Assert.Contains("not recognised", d.Uyari);
        }

        /// <summary>
        /// The JSON has no coordinateSystem, and its geoTransform gives 0.1 m pixels.
        /// </summary>
        static string Json(int bant, string tur) =>
            "{\"driverShortName\":\"GTiff\",\"size\":[300,200],\"geoTransform\":[500000,0.1,0,4400000,0,-0.1],\"bands\":["
            + string.Join(",", Enumerable.Repeat("{\"type\":\"" + tur + "\"}", bant)) + "]}";

        [Fact]
        public void BilgiBantYapisindanTuruBulur()
        {
            var rgb = Bilgi.Coz(Json(3, "Byte"));
            Assert.True(rgb.Ortofoto);
            Assert.False(rgb.Dem);
            Assert.Equal(300, rgb.En);
            // The geoTransform holds -0.1, so PikselY is expected as its positive size.
            Assert.Equal(0.1, rgb.PikselY);
            Assert.False(rgb.KoordinatVar);

            Assert.True(Bilgi.Coz(Json(1, "Float32")).Dem);
            var iki = Bilgi.Coz(Json(2, "Float32"));
            // Two bands fit neither rule: only 3 Byte bands count as an orthophoto, and 1 Float32
            // band as a DEM.
            Assert.False(iki.Ortofoto || iki.Dem);
        }

        [Fact]
        public void SistemAdiBoundCrsKaynaginiKullanir()
        {
            // The name and code must come from the PROJCRS inside SOURCECRS (5256), not from its
            // base (5252), the target (4326) or the transformation (9606).
            const string wkt = "BOUNDCRS[SOURCECRS[PROJCRS[\"TUREF / TM36\",BASEGEOGCRS[\"TUREF\",ID[\"EPSG\",5252]],ID[\"EPSG\",5256]]],"
                + "TARGETCRS[GEOGCRS[\"WGS 84\",ID[\"EPSG\",4326]]],ABRIDGEDTRANSFORMATION[\"x\",ID[\"EPSG\",9606]]]";
            var b = Bilgi.Coz("{\"coordinateSystem\":{\"wkt\":" + "\"" + wkt.Replace("\"", "\\\"") + "\"" + "}}");
            Assert.Equal("TUREF / TM36 · EPSG:5256", b.SistemAdi);
        }
    }
}
