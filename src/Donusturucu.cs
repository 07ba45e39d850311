/*
 * Converts one raster into a tiled, compressed GeoTIFF (COG) by running GDAL command-line tools
 * and reports the result. Cevir picks the target path, settles the coordinate system when the
 * source has none (.dre file first, then the typed EPSG code), copies the source into a temporary
 * folder when Yol.OkumaYolu returns null, runs either the DEM or the orthophoto pipeline into
 * tmp\cikti.tif, reads that file back with gdalinfo and moves it onto the target. Progress reaches
 * ilerle as a 0–1 fraction with each step scaled into its own slice; notes go to kayit and
 * non-fatal problems into Sonuc.Uyari. The temporary folder is deleted in finally, on success,
 * failure or cancellation.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace DRALETO.RasterCevirici
{
    /// <summary>
    /// Outcome of Cevir: final path, one-line summary and the warnings that did not stop the
    /// conversion.
    /// </summary>
    sealed class Sonuc
    {
        public string Yol;
        public string Ozet;
        public List<string> Uyari = new List<string>();
    }

    static class Donusturucu
    {
        static readonly CultureInfo F = CultureInfo.InvariantCulture;
        /// <summary>
        /// Invariant culture keeps '.' as the decimal separator on GDAL command lines; up to eight
        /// decimals, so 0.25 gives "0.25" and 1 gives "1".
        /// </summary>
        static string S(double v) => v.ToString("0.########", F);

        public static async Task<Sonuc> Cevir(string kaynak, Bilgi b, Ayar ayar,
            Action<double, string> ilerle, Action<string> kayit, CancellationToken ct)
        {
            var sonuc = new Sonuc();
            string hedefKlasor = ayar.CiktiKlasoru ?? Path.GetDirectoryName(kaynak);
            string ad = Path.GetFileNameWithoutExtension(kaynak);
            // For example an orthophoto "pafta.tif" becomes "pafta_ortofoto_draleto.tif"; a null
            // CiktiKlasoru means the source's own folder.
            string hedef = Path.Combine(hedefKlasor, ad + (b.Dem ? "_dem_draleto.tif" : "_ortofoto_draleto.tif"));
            // Full paths are compared case-insensitively before any work, because the final step
            // deletes an existing target before moving the new file in.
            if (string.Equals(Path.GetFullPath(hedef), Path.GetFullPath(kaynak), StringComparison.OrdinalIgnoreCase))
                throw new GdalHata(Dil.T("Çıktı, kaynak dosyanın üzerine yazılamaz.",
                                         "The output cannot overwrite the source."));

            // Koordinat sistemi yoksa .dre dosyasına, sonra EPSG kutusuna bak
            string srs = null;
            // srs stays null when the source carries its own WKT, and then no -a_srs is passed to
            // GDAL.
            if (!b.KoordinatVar)
            {
                string dre = Dre.YolBul(kaynak);
                if (dre != null)
                {
                    Dre.Sonuc d = Dre.Oku(dre);
                    // A .dre warning is kept even when the file yields no coordinate system, so
                    // the operator still sees it if the EPSG box supplies one.
                    if (d.Uyari != null) sonuc.Uyari.Add(d.Uyari);
                    if (d.Srs != null)
                    {
                        srs = d.Srs;
                        kayit(Dil.T("Koordinat sistemi DRE dosyasından: ", "Coordinate system from the DRE file: ") + d.Ad);
                    }
                }
                if (srs == null && !string.IsNullOrWhiteSpace(ayar.Epsg))
                {
                    // Typed "5256" becomes "EPSG:5256".
                    srs = "EPSG:" + ayar.Epsg.Trim();
                    kayit(Dil.T("Koordinat sistemi elle girilen: ", "Coordinate system entered: ") + srs);
                }
                if (srs == null)
                    throw new GdalHata(Dil.T("Dosyada koordinat sistemi yok ve yanında okunabilir bir .dre bulunamadı. \"EPSG\" kutusuna kodu yazın (ör. 5256 = TUREF / TM36).",
                        "The file has no coordinate system and no readable .dre next to it. Type the code in the \"EPSG\" box (e.g. 5256 = TUREF / TM36)."));
            }

            string tmp = Yol.GeciciKlasor(hedefKlasor);
            try
            {
                string girdi = Yol.OkumaYolu(kaynak);
                if (girdi == null)
                {
                    ilerle(0, Dil.T("Kaynak geçici klasöre kopyalanıyor…", "Copying the source to a temporary folder…"));
                    // The copy runs on the thread pool so the caller is not blocked; from here
                    // girdi names either the original path or the copy in tmp.
                    girdi = await Task.Run(() => Yol.GeciciKopya(kaynak, tmp), ct).ConfigureAwait(false);
                }
                string cikti = Path.Combine(tmp, "cikti.tif");

                if (b.Dem)
                    await Dem(girdi, srs, cikti, ilerle, ct).ConfigureAwait(false);
                else
                    await Ortofoto(girdi, b, ayar, srs, tmp, cikti, ilerle, kayit, ct).ConfigureAwait(false);

                ilerle(1, Dil.T("Kontrol ediliyor…", "Checking…"));
                // The written file is read back; a missing coordinate system at this point is only
                // a warning.
                var co = await Gdal.BilgiAl(cikti, ct).ConfigureAwait(false);
                if (!co.KoordinatVar) sonuc.Uyari.Add(Dil.T("Çıktıda koordinat sistemi yok.", "The output has no coordinate system."));

                Directory.CreateDirectory(hedefKlasor);
                // File.Move does not overwrite an existing file, so an older output with the same
                // name is deleted first.
                if (File.Exists(hedef)) File.Delete(hedef);
                File.Move(cikti, hedef);

                // Bytes divided by 1024², e.g. 52,428,800 bytes gives 50.0.
                double mb = new FileInfo(hedef).Length / (1024.0 * 1024.0);
                sonuc.Yol = hedef;
                // The culture follows Dil.En, so the MB figure uses a comma under tr-TR and a dot
                // under en-GB; size, pixel size and CRS label come from the output file, not the
                // source.
                sonuc.Ozet = string.Format(Dil.En ? CultureInfo.GetCultureInfo("en-GB") : CultureInfo.GetCultureInfo("tr-TR"),
                    "{0} × {1} px · {2} · {3:0.0} MB · {4}",
                    co.En, co.Boy, PikselYazi(co.PikselX), mb, co.SistemAdi);
                return sonuc;
            }
            finally
            {
                Yol.Sil(tmp);
            }
        }

        public static string PikselYazi(double m)
        {
            // Zero comes from a missing geotransform. Sizes of 1 m and up print in metres with up
            // to two decimals (2.5 → "2.5 m"); smaller ones print in centimetres, with one decimal
            // below 10 cm (0.054 → "5.4 cm", 0.25 → "25 cm").
            if (m <= 0) return "?";
            var kul = Dil.En ? CultureInfo.GetCultureInfo("en-GB") : CultureInfo.GetCultureInfo("tr-TR");
            if (!(m < 1)) return m.ToString("0.##", kul) + " m";
            double cm = m * 100;
            return cm.ToString(cm < 10 ? "0.#" : "0", kul) + " cm";
        }

        /// <summary>DEM: tek bant, veri türü korunur. Ayar kullanılmaz.</summary>
        static async Task Dem(string girdi, string srs, string cikti, Action<double, string> ilerle, CancellationToken ct)
        {
            // The single band and its data type pass through unchanged; DEFLATE with a predictor
            // compresses the values and overviews use average resampling.
            var a = new List<string> { "-of", "COG",
                "-co", "COMPRESS=DEFLATE", "-co", "PREDICTOR=YES", "-co", "RESAMPLING=AVERAGE",
                "-co", "BIGTIFF=IF_SAFER", "-co", "NUM_THREADS=ALL_CPUS" };
            if (srs != null) { a.Add("-a_srs"); a.Add(srs); }
            a.Add(girdi); a.Add(cikti);
            await Gdal.Calistir("gdal_translate.exe", a, p =>
            {
                // This step fills 0–0.98 of the bar; Cevir's check step then reports 1.
                ilerle(p * 0.98, Dil.T("DEM, COG'a çevriliyor…", "Converting the DEM to COG…"));
            }, ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Ortofoto: 4 bant RGBA, alt örnekleme, boş kenarların temizlenmesi.
        /// </summary>
        static async Task Ortofoto(string girdi, Bilgi b, Ayar ayar, string srs,
            string tmp, string cikti, Action<double, string> ilerle, Action<string> kayit, CancellationToken ct)
        {
            // Hedef piksel boyutu: ayarlanan çözünürlük ama kaynaktan ince olamaz
            double kaynak = Math.Max(b.PikselX, b.PikselY);
            // The setting is used only when it is more than 1% coarser than the source, so the
            // image is never upsampled: with a 0.05 m source, 0.10 gives px 0.10, while 0.05 or
            // 0.03 keep 0.05 and log the note below. The larger of the two source pixel sizes is
            // the reference.
            double px = (ayar.Cozunurluk > 0 && ayar.Cozunurluk > kaynak * 1.01) ? ayar.Cozunurluk : kaynak;
            if (ayar.Cozunurluk > 0 && px == kaynak && kaynak > 0)
                kayit(Dil.T("Kaynak zaten " + PikselYazi(kaynak) + "; küçültülmeden çevriliyor.",
                            "The source is already " + PikselYazi(kaynak) + "; converted without downsampling."));

            // Output size estimate: 10000 × 8000 px at 0.05 m resampled to 0.10 m gives 5000 ×
            // 4000, and 5000·4000·4·2.2 = 176,000,000 bytes, shown as 0.2 GB after dividing by
            // 1024³. Checked on the drive holding tmp before any GDAL step runs.
            double w = b.En * kaynak / px, h = b.Boy * kaynak / px;
            long gerek = (long)(w * h * 4 * 2.2);
            var di = new DriveInfo(Path.GetPathRoot(tmp));
            if (di.AvailableFreeSpace < gerek)
                throw new GdalHata(Dil.T($"Geçici klasör için yeterli disk alanı yok (gereken ~{gerek / 1.073741824e9:0.0} GB). Daha büyük piksel boyutu seçin.",
                                         $"Not enough free disk space for temporary files (~{gerek / 1.073741824e9:0.0} GB needed). Choose a larger pixel size."));

            string t1 = Path.Combine(tmp, "t1.tif");
            var a1 = new List<string> { "-of", "GTiff", "-r", "average",
                "-co", "COMPRESS=LZW", "-co", "TILED=YES", "-co", "BIGTIFF=IF_SAFER", "-co", "NUM_THREADS=ALL_CPUS" };
            // Exactly three bands go on; any further band is dropped, and a single grey band is
            // repeated into R, G and B.
            if (b.BantSayisi >= 3) a1.AddRange(new[] { "-b", "1", "-b", "2", "-b", "3" });
            else a1.AddRange(new[] { "-b", "1", "-b", "1", "-b", "1" }); // gri görüntü -> RGB
            // -tr is added only when the size changes, so an unchanged size keeps the source grid
            // as is.
            if (px != kaynak) a1.AddRange(new[] { "-tr", S(px), S(px) });
            if (srs != null) { a1.Add("-a_srs"); a1.Add(srs); }
            a1.Add(girdi); a1.Add(t1);
            await Gdal.Calistir("gdal_translate.exe", a1, p =>
            {
                ilerle(p * 0.45, Dil.T("Görüntü okunuyor ve küçültülüyor…", "Reading and downsampling the image…"));
            }, ct).ConfigureAwait(false);

            // Boş alan rengi: köşelerdeki piksellere bak. Beyaz mı siyah mı?
            ilerle(0.46, Dil.T("Boş kenarlar aranıyor…", "Looking for empty borders…"));
            var o = await Gdal.BilgiAl(t1, ct).ConfigureAwait(false);
            int beyaz = 0, siyah = 0;
            // Samples the four corner pixels of t1; gdallocationinfo -valonly prints one value per
            // band, one per line.
            foreach (var k in new[] { (0, 0), (o.En - 1, 0), (0, o.Boy - 1), (o.En - 1, o.Boy - 1) })
            {
                string deger = await Gdal.Calistir("gdallocationinfo.exe",
                    new[] { "-valonly", t1, k.Item1.ToString(F), k.Item2.ToString(F) }, null, ct).ConfigureAwait(false);
                // Unparsable lines become -1, which fails both tests below; a corner counts white
                // when every band is at least 245, black when every band is 0–10, otherwise
                // neither.
                var sayilar = deger.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => int.TryParse(s.Trim(), out int n) ? n : -1).ToArray();
                if (sayilar.Length >= 3 && sayilar.All(n => n >= 245)) beyaz++;
                else if (sayilar.Length >= 3 && sayilar.All(n => n >= 0 && n <= 10)) siyah++;
            }
            // Black wins only with more black corners than white; a tie, including 0/0, means
            // white.
            bool siyahKenar = siyah > beyaz;
            kayit(Dil.T("Boş alan rengi: ", "Empty area colour: ") + (siyahKenar ? Dil.T("siyah", "black") : Dil.T("beyaz", "white"))
                + string.Format(F, " ({0}/4)", siyahKenar ? siyah : beyaz));

            // 1) Boş alan maskesi
            string mn = Path.Combine(tmp, "mn.tif");
            // Flattens RGB into one band: for black borders each pixel keeps its brightest band,
            // so it stays dark only when all three are dark; for white borders it keeps its
            // darkest band.
            await Gdal.Calistir("gdal.exe", new[] { "raster", "calc", "--dialect", "builtin",
                "-i", "A=" + t1, "--calc", siyahKenar ? "max" : "min", "--flatten",
                "--ot", "UInt8", "--co", "COMPRESS=LZW", "--co", "TILED=YES", "-o", mn }, p =>
            {
                ilerle(0.47 + p * 0.08, Dil.T("Boş alan maskesi hazırlanıyor…", "Building the empty-area mask…"));
            }, ct).ConfigureAwait(false);

            // 2) Maskeyi dolu/boş yap (renk->değer)
            string w2 = Path.Combine(tmp, "w.tif");
            // A steep linear scale into Byte works as a threshold, since results outside 0–255
            // saturate: for black, 10 → 255 and 11 → 0, so mask values up to 10 become 255; for
            // white, 244 → 0 and 245 → 255. In w2, 255 marks empty and 0 filled.
            await Gdal.Calistir("gdal_translate.exe", new List<string>
            {
                "-ot", "Byte", "-scale",
            }.Concat(siyahKenar ? new[] { "10", "11", "255", "0" } : new[] { "244", "245", "0", "255" })
             .Concat(new[] { "-co", "COMPRESS=LZW", "-co", "TILED=YES", mn, w2 }).ToList(), p =>
            {
                ilerle(0.55 + p * 0.04, null);
            }, ct).ConfigureAwait(false);

            // 3) Küçük lekeleri ayıkla: alanı ~4 m² altındaki bölgeleri sil
            string w3 = Path.Combine(tmp, "w2.tif");
            // Threshold in pixels for about 4 m²: 4 / px², clamped to 16–5,000,000. px 0.10 m
            // gives 400; px 1 m gives 4, raised to 16.
            int esik = (int)Math.Max(16, Math.Min(5e6, Math.Round(4.0 / (px * px))));
            // Sieve merges regions smaller than esik into their neighbours, so small empty-looking
            // patches inside the image and small specks in the border both disappear.
            await Gdal.Calistir("gdal.exe", new[] { "raster", "sieve",
                "-s", esik.ToString(F), "--co", "COMPRESS=LZW", "--co", "TILED=YES",
                "-i", w2, "-o", w3 }, p =>
            {
                ilerle(0.59 + p * 0.08, Dil.T("Küçük lekeler ayıklanıyor…", "Removing small specks…"));
            }, ct).ConfigureAwait(false);

            // 4) Maskeyi ters çevir (alfa: 255 = dolu)
            string al = Path.Combine(tmp, "a.tif");
            // Swaps 0 and 255 so the alpha band is 255 where the image has content and 0 in the
            // empty border.
            await Gdal.Calistir("gdal_translate.exe", new[] { "-ot", "Byte", "-scale", "0", "255", "255", "0",
                "-co", "COMPRESS=LZW", "-co", "TILED=YES", w3, al }, p =>
            {
                ilerle(0.67 + p * 0.03, null);
            }, ct).ConfigureAwait(false);

            // 5) RGB + alfa yığınla, hafif GeoTIFF (COG) olarak yaz
            string vrt = Path.Combine(tmp, "v.vrt");
            // -separate stacks t1 and the mask as separate bands with the mask last, which
            // -colorinterp_4 then marks as alpha.
            await Gdal.Calistir("gdalbuildvrt.exe", new[] { "-q", "-separate", vrt, t1, al }, null, ct).ConfigureAwait(false);
            // JPEG at quality 85 gives the small final file; this step fills 0.70–0.99 of the bar.
            await Gdal.Calistir("gdal_translate.exe", new[] { "-of", "COG",
                "-colorinterp_4", "alpha",
                "-co", "COMPRESS=JPEG", "-co", "QUALITY=85", "-co", "BIGTIFF=IF_SAFER", "-co", "NUM_THREADS=ALL_CPUS",
                vrt, cikti }, p =>
            {
                ilerle(0.70 + p * 0.29, Dil.T("Hafif GeoTIFF (COG) yazılıyor…", "Writing the lightweight GeoTIFF (COG)…"));
            }, ct).ConfigureAwait(false);
        }
    }
}
