/*
 * Runs the conversion steps end to end against the real GDAL tools, in the order the program uses
 * them: gdalinfo reading through Gdal.BilgiAl, then Donusturucu.Cevir. Each test gets its own
 * random folder under the temp path, and the test class deletes it in Dispose. Inputs are tiny
 * rasters built by gdal_translate from raw PPM or ASCII-grid bytes. The tests then check output
 * names, layout, masks, coordinate systems, log lines and what is left on disk after a failure or
 * a cancel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace DRALETO.RasterCevirici.Testler
{
    /// <summary>Programın işleri, AnaForm'un bağladığı gibi: Hazirla, BilgiAl, Cevir.</summary>
    public class IsTestleri : IDisposable
    {
        readonly string kok = Path.Combine(Path.GetTempPath(), "is_" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Collects every log line Donusturucu.Cevir reports; DemDreIleCogOlur looks in it for the
        /// DRE message.
        /// </summary>
        readonly List<string> kayit = new List<string>();

        public IsTestleri()
        {
            // Expected messages such as "Coordinate system from the DRE file" are the English
            // texts, so the language is fixed before any call.
            Dil.En = true;
            // Construction fails unless Hazirla returns null, so no test runs without the tools in
            // place.
            Assert.Null(Gdal.Hazirla());
            Directory.CreateDirectory(Path.Combine(kok, "ham"));
        }

        public void Dispose() => Directory.Delete(kok, true);

        /// <summary>Birkaç bayttan raster: gdal_translate ile istenen yola, verilen seçeneklerle.</summary>
        async Task<string> Yap(string yol, byte[] veri, string uzanti, params string[] secenek)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(yol));
            // Raw bytes go to a GUID-named file under "ham", so calls within one test never
            // collide.
            string ham = Path.Combine(kok, "ham", Guid.NewGuid().ToString("N") + uzanti);
            File.WriteAllBytes(ham, veri);
            await Gdal.Calistir("gdal_translate.exe", secenek.Concat(new[] { ham, yol }).ToList(), null, CancellationToken.None);
            return yol;
        }

        /// <summary>40 × 40 px, 0.5 m, TM36: 8 px white border and a 12 × 12 px white hole in the middle.</summary>
        Task<string> Ortofoto(string yol)
        {
            var ppm = new List<byte>(Encoding.ASCII.GetBytes("P6\n40 40\n255\n"));
            for (int y = 0; y < 40; y++)
                for (int x = 0; x < 40; x++)
                {
                    // A pixel is blank when it lies within 8 px of any edge, or in x and y 14..25.
                    // That leaves a 6 px ring of content, px 8..13 and 26..31, between border and
                    // hole.
                    bool bos = Math.Min(Math.Min(x, y), 39 - Math.Max(x, y)) < 8 || (x >= 14 && x < 26 && y >= 14 && y < 26);
                    ppm.AddRange(bos ? new byte[] { 255, 255, 255 } : new byte[] { 100, 150, 50 });
                }
            // The corners span 20 m over 40 px, which gives the 0.5 m pixel that
            // DosyaEklemeTuruVeBoyutuOkur expects.
            return Yap(yol, ppm.ToArray(), ".ppm", "-a_ullr", "500000", "4400020", "500020", "4400000", "-a_srs", "EPSG:5256");
        }

        /// <summary>
        /// A 3 × 2 grid with 2 m cells and no coordinate system unless the options add one.
        /// </summary>
        Task<string> Dem(string yol, params string[] secenek) => Yap(yol,
            Encoding.ASCII.GetBytes("ncols 3\nnrows 2\nxllcorner 500000\nyllcorner 4400000\ncellsize 2\n1.5 2.5 3.5\n4.5 5.5 6.5\n"),
            ".asc", new[] { "-ot", "Float32" }.Concat(secenek).ToArray());

        async Task<Sonuc> Cevir(string kaynak, Ayar ayar, CancellationToken ct = default, Action<double, string> ilerle = null)
        {
            // Reads through the ascii or 8.3 path when one exists, and otherwise through the path
            // as given.
            var b = await Gdal.BilgiAl(Yol.OkumaYolu(kaynak) ?? kaynak, ct);
            return await Donusturucu.Cevir(kaynak, b, ayar, ilerle ?? ((p, m) => { }), kayit.Add, ct);
        }

        [Fact]
        public async Task DosyaEklemeTuruVeBoyutuOkur()
        {
            var o = await Gdal.BilgiAl(await Ortofoto(Path.Combine(kok, "orto.tif")), default);
            Assert.True(o.Ortofoto);
            Assert.Equal((40, 40, 0.5), (o.En, o.Boy, o.PikselX));
            Assert.Equal("TUREF / TM36 · EPSG:5256", o.SistemAdi);

            var d = await Gdal.BilgiAl(await Dem(Path.Combine(kok, "dem.tif")), default);
            Assert.True(d.Dem);
            // The grid carries no -a_srs, so the file has no coordinate system.
            Assert.False(d.KoordinatVar);
        }

        [Fact]
        public async Task DemDreIleCogOlur()
        {
            string dem = await Dem(Path.Combine(kok, "yukseklik.tif"));
            File.WriteAllText(Path.ChangeExtension(dem, ".dre"),
                "[ProjectionParams]\nProjeksiyon=3\nParam0=6378137\nParam1=6356752.314\nParam2=1\nParam4=36000000\nParam6=500000\nParam7=0\n");
            // A default Ayar writes beside the source and takes the coordinate system from the
            // .dre next to the file.
            var s = await Cevir(dem, new Ayar());

            Assert.Equal(Path.Combine(kok, "yukseklik_dem_draleto.tif"), s.Yol);
            string json = await Gdal.Calistir("gdalinfo.exe", new[] { "-json", s.Yol }, null, default);
            Assert.Matches("\"LAYOUT\":\\s*\"COG\"", json);
            var b = await Gdal.BilgiAl(s.Yol, default);
            Assert.Equal("Float32", b.BantTuru);
            Assert.EndsWith("EPSG:5256", b.SistemAdi);
            Assert.Contains(kayit, k => k.StartsWith("Coordinate system from the DRE file"));
        }

        [Fact]
        public async Task OrtofotoBosAlanlariMaskeler()
        {
            string cikti = Path.Combine(kok, "cikti");
            var s = await Cevir(await Ortofoto(Path.Combine(kok, "orto.tif")), new Ayar { Cozunurluk = 1, CiktiKlasoru = cikti });

            Assert.Equal(Path.Combine(cikti, "orto_ortofoto_draleto.tif"), s.Yol);
            var b = await Gdal.BilgiAl(s.Yol, default);
            Assert.True(b.Ortofoto);
            Assert.Equal((20, 20), (b.En, b.Boy));
            string asc = Path.Combine(kok, "ham", "maske.asc");
            await Gdal.Calistir("gdal_translate.exe", new[] { "-b", "mask", "-of", "AAIGrid", s.Yol, asc }, null, default);
            // The first five AAIGrid lines are header, so each row of m is one row of mask values.
            var m = File.ReadLines(asc).Skip(5).Select(l => l.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToArray()).ToArray();
            // Border, hole, content.
            Assert.Equal((0, 0, 255), (m[1][1], m[10][10], m[5][5]));
        }

        [Fact]
        public async Task KoordinatSistemiDosyaDreYaDaEpsgKutusundan()
        {
            string dem = await Dem(Path.Combine(kok, "sistemsiz", "d.tif"));
            // With no coordinate system in the file, no .dre and a blank EPSG box, the conversion
            // must throw. Afterwards the folder must hold only the source, with no output and no
            // temporary folder.
            await Assert.ThrowsAsync<GdalHata>(() => Cevir(dem, new Ayar { Epsg = " " }));
            Assert.Equal(new[] { dem }, Directory.GetFileSystemEntries(Path.GetDirectoryName(dem)));

            var s = await Cevir(dem, new Ayar { Epsg = "32636" });
            Assert.EndsWith("EPSG:32636", (await Gdal.BilgiAl(s.Yol, default)).SistemAdi);
        }

        [Fact]
        public async Task IptalGeciciKlasorBirakmaz()
        {
            string orto = await Ortofoto(Path.Combine(kok, "iptal", "orto.tif"));
            var cts = new CancellationTokenSource();
            // The first progress callback cancels, so the run stops early. The next check proves
            // the temporary folder was still deleted.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Cevir(orto, new Ayar(), cts.Token, (p, m) => cts.Cancel()));
            Assert.Equal(new[] { orto }, Directory.GetFileSystemEntries(Path.GetDirectoryName(orto)));
        }

        [Fact]
        public async Task TurkceVeBoslukluKlasordenCevirir()
        {
            // A non-ascii folder name with a space, so the source must be read through its short
            // name or a temporary copy.
            string dem = await Dem(Path.Combine(kok, "Çalışma alanı", "yükseklik.tif"), "-a_srs", "EPSG:5256");
            // The output folder has a space, so the tools get quoted paths to the temporary folder.
            var s = await Cevir(dem, new Ayar { CiktiKlasoru = Path.Combine(kok, "iki kelime") });
            // The output keeps the Turkish file name, even though the tools only see ascii paths.
            Assert.Equal(Path.Combine(kok, "iki kelime", "yükseklik_dem_draleto.tif"), s.Yol);
            Assert.EndsWith("EPSG:5256", s.Ozet);
        }
    }
}
