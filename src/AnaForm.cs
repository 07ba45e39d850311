/*
 * Builds the main window of a batch raster converter and runs its work from the UI thread. Files
 * come in by drag and drop, an open dialog or constructor arguments, and Ekle turns them into Is
 * entries, each tied to one ListView row. Each entry is then probed one at a time through
 * Gdal.BilgiAl. Donustur passes the pending entries, one by one, to Donusturucu.Cevir on a pool
 * thread, and progress and log lines are posted back through the captured SynchronizationContext.
 * The shared flags calisiyor and gdalHata, together with the isler list, decide through Durumlar
 * which controls are enabled. DilUygula rewrites every visible text when the language link is
 * clicked.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DRALETO.RasterCevirici
{
    /// <summary>Ana pencere; Türkçe ve İngilizce.</summary>
    sealed class AnaForm : Form
    {
        // ---------- denetimler ----------
        readonly Label lblBaslik = new Label(), lblAcik = new Label(), lblBos = new Label();
        readonly Label lblCoz = new Label(), lblEpsg = new Label(), lblCikti = new Label(), lblDurum = new Label();
        readonly LinkLabel lnkDil = new LinkLabel(), lnkSurvey = new LinkLabel();
        readonly ListView liste = new ListView();
        readonly ComboBox cmbCoz = new ComboBox();
        readonly TextBox txtEpsg = new TextBox(), txtKlasor = new TextBox(), txtKayit = new TextBox();
        readonly RadioButton rbAyni = new RadioButton(), rbSec = new RadioButton();
        readonly Button btnKlasor = new Button(), btnEkle = new Button(), btnTemizle = new Button();
        readonly Button btnDonustur = new Button(), btnIptal = new Button(), btnAc = new Button();
        readonly ProgressBar cubuk = new ProgressBar();
        readonly ToolTip ipucu = new ToolTip();
        const string SurveyAdres = "https://tools.example/araclar/nokta-dxf/";

        /// <summary>
        /// One entry per listed file, in list order; its rows in the ListView are kept in step with
        /// it by Ekle, SecileniKaldir and the clear button.
        /// </summary>
        readonly List<Is> isler = new List<Is>();
        /// <summary>
        /// A new source is made for each Donustur run; the Cancel button and the closing prompt
        /// cancel the current one.
        /// </summary>
        CancellationTokenSource iptal;
        /// <summary>
        /// calisiyor is true only while Donustur is looping. ecwUyarildi makes sure the ECW message
        /// box appears once per window, however many ECW files are added later.
        /// </summary>
        bool calisiyor, ecwUyarildi;
        /// <summary>
        /// sonCikti holds the path of the last successful output, which the Show output button
        /// uses. gdalHata is non-null when Gdal.Hazirla reported a problem, and that disables
        /// adding and converting for the whole session.
        /// </summary>
        string sonCikti, gdalHata;

        /// <summary>
        /// Compared against lower-cased extensions in UygunMu. ECW is accepted here so that such
        /// files can be listed and flagged, even though the open dialog filter leaves them out.
        /// </summary>
        static readonly string[] Uzantilar = { ".ecw", ".jp2", ".tif", ".tiff" };
        /// <summary>
        /// Indexed by the combo box position, in the same order as the five entries DilUygula adds;
        /// the trailing 0 pairs with the no-downsampling entry.
        /// </summary>
        static readonly double[] Cozunurlukler = { 0.05, 0.10, 0.25, 0.50, 0 };
        static readonly string Surum = Assembly.GetExecutingAssembly().GetName().Version.ToString(3);

        /// <summary>
        /// State of one listed file. Bilgi stays null until probing succeeds. Hata holds a one-line
        /// error text. Bitti becomes true after a successful conversion, which takes the entry out
        /// of later runs.
        /// </summary>
        sealed class Is
        {
            public string Yol;
            public Bilgi Bilgi;
            public string Hata;
            public bool Bitti;
            public string Cikti;
            public ListViewItem Satir;
        }

        /// <summary>Verilen dosyalar pencere gösterildiğinde listeye eklenir.</summary>
        public AnaForm(string[] baslangic = null)
        {
            // Start-up files are added only after the window is shown, and only if preparation
            // succeeded, so the list and dialogs exist before Ekle runs.
            if (baslangic != null && baslangic.Length > 0)
                Shown += (s, e) => { if (gdalHata == null) Ekle(baslangic); };
            AutoScaleMode = AutoScaleMode.Dpi;
            Font = new Font("Segoe UI", 9f);
            MinimumSize = new Size(760, 560);
            Size = new Size(900, 680);
            StartPosition = FormStartPosition.CenterScreen;
            AllowDrop = true;
            // If the executable's icon cannot be read, the form keeps its default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            // Kur has to run before DilUygula, because DilUygula writes into the list columns that
            // Kur creates; Gdal.Hazirla has to come before DilUygula, because DilUygula shows
            // gdalHata in the status label.
            Kur();
            gdalHata = Gdal.Hazirla();
            DilUygula();
            // When preparation failed, its message goes to the log and both the buttons and every
            // drop target are switched off.
            if (gdalHata != null) { Kayit(gdalHata); btnEkle.Enabled = btnDonustur.Enabled = false; AllowDrop = liste.AllowDrop = lblBos.AllowDrop = false; }
            Durumlar();
            ActiveControl = liste;
        }

        void Kur()
        {
            // Single-column root grid. Rows are, in order: header, file list (60 %), options,
            // actions, progress bar, status line, log (40 %) and link.
            var kok = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, Padding = new Padding(14, 10, 14, 10) };
            Controls.Add(kok);

            var ust = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, Margin = new Padding(0) };
            ust.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            ust.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            lblBaslik.AutoSize = true; lblBaslik.Font = new Font("Segoe UI Semibold", 14f); lblBaslik.Margin = new Padding(0, 0, 0, 2);
            lnkDil.AutoSize = true; lnkDil.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            lnkDil.LinkClicked += (s, e) => { Dil.En = !Dil.En; DilUygula(); };
            ust.Controls.Add(lblBaslik, 0, 0); ust.Controls.Add(lnkDil, 1, 0);
            lblAcik.AutoSize = true; lblAcik.ForeColor = SystemColors.GrayText; lblAcik.Margin = new Padding(0, 0, 0, 8);
            // Caps the description's width to the root's inner width so the auto-sized label wraps
            // instead of widening the window, with 200 px as a floor. It is rerun on every resize.
            void AcikBoyut() { lblAcik.MaximumSize = new Size(Math.Max(200, kok.ClientSize.Width - kok.Padding.Horizontal - 4), 0); }
            kok.Resize += (s, e) => AcikBoyut(); AcikBoyut();
            ust.Controls.Add(lblAcik, 0, 1); ust.SetColumnSpan(lblAcik, 2);
            kok.Controls.Add(ust); kok.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            // dosya listesi - dosyalar sürüklenip bırakılır
            liste.Dock = DockStyle.Fill;
            liste.View = View.Details;
            liste.FullRowSelect = true;
            liste.HideSelection = false;
            liste.AllowDrop = true;
            liste.Columns.Add("", 250);
            liste.Columns.Add("", 80);
            liste.Columns.Add("", 170);
            liste.Columns.Add("", 300);
            // Delete removes the selected rows, but only while no conversion is running.
            liste.KeyDown += (s, e) => { if (e.KeyCode == Keys.Delete && !calisiyor) SecileniKaldir(); };
            lblBos.Dock = DockStyle.Fill;
            lblBos.TextAlign = ContentAlignment.MiddleCenter;
            lblBos.BackColor = SystemColors.Window;
            lblBos.ForeColor = SystemColors.GrayText;
            lblBos.Font = new Font("Segoe UI", 10.5f);
            lblBos.Cursor = Cursors.Hand;
            lblBos.AllowDrop = true;
            lblBos.Click += (s, e) => DosyaSec();
            // The hint label sits inside the list as a child control covering it. Durumlar shows
            // it only while isler is empty, and clicking it opens the file dialog.
            liste.Controls.Add(lblBos);
            // All three surfaces get the same handlers, so a drop works whether it lands on the
            // hint, the list or the form itself.
            foreach (Control c in new Control[] { this, liste, lblBos })
            {
                c.DragEnter += SurukleGir;
                c.DragDrop += Birak;
            }
            kok.Controls.Add(liste);
            kok.RowStyles.Add(new RowStyle(SizeType.Percent, 60));

            // seçenekler
            var opt = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 5, Margin = new Padding(0, 8, 0, 0) };
            // Only column 3, which holds the EPSG box, stretches; the other columns size to their
            // content.
            for (int i = 0; i < 5; i++) opt.ColumnStyles.Add(new ColumnStyle(i == 3 ? SizeType.Percent : SizeType.AutoSize, 100));
            foreach (var lb in new[] { lblCoz, lblEpsg, lblCikti })
            {
                lb.AutoSize = true; lb.Anchor = AnchorStyles.Left; lb.Margin = new Padding(0, 6, 6, 6);
            }
            cmbCoz.DropDownStyle = ComboBoxStyle.DropDownList; cmbCoz.Width = 190; cmbCoz.Margin = new Padding(0, 3, 18, 3);
            txtEpsg.Width = 70; txtEpsg.MaxLength = 6; txtEpsg.Margin = new Padding(0, 3, 0, 3);
            // Only digits and control keys such as Backspace get through, and MaxLength caps the
            // code at six characters.
            txtEpsg.KeyPress += (s, e) => { if (!char.IsDigit(e.KeyChar) && !char.IsControl(e.KeyChar)) e.Handled = true; };
            opt.Controls.Add(lblCoz, 0, 0); opt.Controls.Add(cmbCoz, 1, 0);
            opt.Controls.Add(lblEpsg, 2, 0); opt.Controls.Add(txtEpsg, 3, 0);
            lblEpsg.Anchor = AnchorStyles.Left;
            // çıktı klasörü bütün satırı kaplar
            var klsr = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Dock = DockStyle.Fill, Margin = new Padding(0) };
            rbAyni.AutoSize = rbSec.AutoSize = true; rbAyni.Checked = true; rbAyni.Margin = new Padding(0, 5, 12, 3); rbSec.Margin = new Padding(0, 5, 4, 3);
            txtKlasor.ReadOnly = true; txtKlasor.Width = 300; txtKlasor.Margin = new Padding(0, 3, 4, 3);
            btnKlasor.AutoSize = true; btnKlasor.Margin = new Padding(0, 2, 0, 2);
            btnKlasor.Click += (s, e) => KlasorSec();
            // Choosing "This folder" with no folder set opens the folder dialog straight away;
            // KlasorSec falls back to the source-folder option if that dialog is cancelled.
            rbSec.CheckedChanged += (s, e) => { if (rbSec.Checked && txtKlasor.Text.Length == 0) KlasorSec(); Durumlar(); };
            klsr.Controls.AddRange(new Control[] { rbAyni, rbSec, txtKlasor, btnKlasor });
            opt.Controls.Add(lblCikti, 0, 1); opt.Controls.Add(klsr, 1, 1); opt.SetColumnSpan(klsr, 4);
            kok.Controls.Add(opt);
            kok.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            // eylemler
            var aks = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 6, Margin = new Padding(0, 8, 0, 4) };
            // The empty label in column 2 takes the stretching column, which pushes Convert,
            // Cancel and Show output to the right edge.
            for (int i = 0; i < 6; i++) aks.ColumnStyles.Add(new ColumnStyle(i == 2 ? SizeType.Percent : SizeType.AutoSize, 100));
            foreach (var b in new[] { btnEkle, btnTemizle, btnDonustur, btnIptal, btnAc })
            {
                b.AutoSize = true; b.Padding = new Padding(8, 2, 8, 2); b.Margin = new Padding(0, 0, 6, 0);
            }
            btnDonustur.Font = new Font(Font, FontStyle.Bold);
            btnEkle.Click += (s, e) => DosyaSec();
            btnTemizle.Click += (s, e) => { isler.Clear(); liste.Items.Clear(); Durumlar(); };
            // Donustur is awaited inside an async handler, so the UI stays responsive while files
            // are converted.
            btnDonustur.Click += async (s, e) => await Donustur();
            // The button is disabled at once so that repeated clicks do nothing; Donustur notices
            // the cancellation at its next catch or at the end of its loop.
            btnIptal.Click += (s, e) => { iptal?.Cancel(); btnIptal.Enabled = false; };
            // explorer.exe with /select opens the containing folder with the output file
            // highlighted; nothing happens if the file has since been removed.
            btnAc.Click += (s, e) => { if (sonCikti != null && File.Exists(sonCikti)) Process.Start("explorer.exe", "/select,\"" + sonCikti + "\""); };
            aks.Controls.Add(btnEkle, 0, 0); aks.Controls.Add(btnTemizle, 1, 0);
            aks.Controls.Add(new Label { Width = 1 }, 2, 0); aks.Controls.Add(btnDonustur, 3, 0);
            aks.Controls.Add(btnIptal, 4, 0); aks.Controls.Add(btnAc, 5, 0);
            // Pressing Enter in the form clicks Convert, which does nothing while the button is
            // disabled.
            AcceptButton = btnDonustur;
            kok.Controls.Add(aks); kok.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            // A maximum of 1000 gives per-mille steps, so Donustur's progress formula moves
            // smoothly within each file.
            cubuk.Dock = DockStyle.Top; cubuk.Height = 16; cubuk.Maximum = 1000; cubuk.Margin = new Padding(0, 4, 0, 2);
            kok.Controls.Add(cubuk); kok.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            lblDurum.AutoSize = true; lblDurum.Margin = new Padding(0, 0, 0, 4);
            kok.Controls.Add(lblDurum); kok.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            txtKayit.Multiline = true; txtKayit.ReadOnly = true; txtKayit.ScrollBars = ScrollBars.Vertical; txtKayit.Dock = DockStyle.Fill;
            txtKayit.Font = new Font("Consolas", 8.5f); txtKayit.BackColor = SystemColors.Window;
            kok.Controls.Add(txtKayit); kok.RowStyles.Add(new RowStyle(SizeType.Percent, 40));

            lnkSurvey.AutoSize = true; lnkSurvey.Margin = new Padding(0, 6, 0, 0);
            lnkSurvey.LinkClicked += (s, e) => { try { Process.Start(SurveyAdres); } catch { } };
            kok.Controls.Add(lnkSurvey); kok.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            // While a conversion runs, answering No keeps the window open; answering Yes cancels
            // the token and lets closing go ahead.
            FormClosing += (s, e) =>
            {
                if (!calisiyor) return;
                if (MessageBox.Show(this, Dil.T("Dönüştürme sürüyor. Durdurup çıkılsın mı?", "A conversion is running. Stop it and quit?"),
                    Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) { e.Cancel = true; return; }
                iptal?.Cancel();
            };
        }

        // ---------- dil ve durum ----------
        void DilUygula()
        {
            Text = Dil.T("DRALETO Raster Çevirici ", "DRALETO Raster Converter ") + Surum;
            lblBaslik.Text = Dil.T("DRALETO Raster Çevirici", "DRALETO Raster Converter");
            lnkDil.Text = Dil.T("English", "Türkçe");
            lblAcik.Text = Dil.T("Drone ortofotosunu (GeoTIFF, JP2) ve DEM'i (GeoTIFF) DRALETO Survey'in tarayıcıda açabileceği hafif GeoTIFF'e (COG) çevirir. Ortofotonun boş kenarları ve delikleri saydam yapılır. ECW'yi önce Netcad ya da QGIS'ten GeoTIFF olarak kaydedin. Dosyalar bilgisayarınızdan çıkmaz.",
                "Converts drone orthophotos (GeoTIFF, JP2) and DEMs (GeoTIFF) into lightweight GeoTIFF (COG) that DRALETO Survey opens in the browser. Empty borders and holes of the orthophoto become transparent. Save an ECW as GeoTIFF from Netcad or QGIS first. Your files never leave your computer.");
            lblBos.Text = Dil.T("GeoTIFF ya da JP2 dosyalarını buraya bırakın\nya da tıklayıp seçin", "Drop GeoTIFF or JP2 files here\nor click to choose");
            liste.Columns[0].Text = Dil.T("Dosya", "File"); liste.Columns[1].Text = Dil.T("Tür", "Type");
            liste.Columns[2].Text = Dil.T("Boyut", "Size"); liste.Columns[3].Text = Dil.T("Durum", "Status");
            lblCoz.Text = Dil.T("Ortofoto piksel boyutu:", "Orthophoto pixel size:");
            // The selection is saved before Items.Clear resets it. On the first call SelectedIndex
            // is -1, which picks index 1, the 10 cm entry.
            int c = Math.Max(0, cmbCoz.SelectedIndex < 0 ? 1 : cmbCoz.SelectedIndex);
            cmbCoz.Items.Clear();
            cmbCoz.Items.AddRange(new object[]
            {
                Dil.T("5 cm (ayrıntılı, büyük)", "5 cm (detailed, large)"),
                Dil.T("10 cm (önerilen)", "10 cm (recommended)"),
                Dil.T("25 cm (hafif)", "25 cm (light)"),
                Dil.T("50 cm (çok hafif)", "50 cm (very light)"),
                Dil.T("Orijinal (küçültme yok)", "Original (no downsampling)")
            });
            cmbCoz.SelectedIndex = c;
            lblEpsg.Text = Dil.T("Koordinat sistemi yoksa EPSG:", "EPSG if no coordinate system:");
            ipucu.SetToolTip(txtEpsg, Dil.T("Yalnız dosyada ve yanındaki .dre'de koordinat sistemi yoksa kullanılır. Ör. 5256 = TUREF / TM36", "Used only when neither the file nor its .dre has a coordinate system. E.g. 5256 = TUREF / TM36"));
            lblCikti.Text = Dil.T("Çıktı:", "Output:"); rbAyni.Text = Dil.T("Kaynak dosyanın klasörü", "Next to the source file");
            rbSec.Text = Dil.T("Şu klasör:", "This folder:"); btnKlasor.Text = Dil.T("Seç…", "Browse…");
            btnEkle.Text = Dil.T("Dosya ekle…", "Add files…"); btnTemizle.Text = Dil.T("Listeyi temizle", "Clear list");
            btnDonustur.Text = Dil.T("Dönüştür", "Convert"); btnIptal.Text = Dil.T("İptal", "Cancel"); btnAc.Text = Dil.T("Çıktıyı göster", "Show output");
            lnkSurvey.Text = Dil.T("Çıktıları DRALETO Survey'de açın: ", "Open the outputs in DRALETO Survey: ") + "tools.example/araclar/nokta-dxf";
            // Only the trailing address part of the label is made clickable; its start is the
            // total length minus the address length.
            lnkSurvey.LinkArea = new LinkArea(lnkSurvey.Text.Length - "tools.example/araclar/nokta-dxf".Length, "tools.example/araclar/nokta-dxf".Length);
            // Rows are rewritten so that type and status texts change language too.
            foreach (var i in isler) SatirYaz(i);
            // While a run is in progress the status line belongs to Donustur, so it is left alone.
            if (!calisiyor) lblDurum.Text = gdalHata ?? Dil.T("Hazır.", "Ready.");
        }

        /// <summary>
        /// Central enable/disable step, called after every change to the list, the options or the
        /// running state.
        /// </summary>
        void Durumlar()
        {
            lblBos.Visible = isler.Count == 0;
            bool bosta = gdalHata == null && !calisiyor;
            btnEkle.Enabled = btnTemizle.Enabled = cmbCoz.Enabled = txtEpsg.Enabled = rbAyni.Enabled = rbSec.Enabled = bosta;
            btnKlasor.Enabled = bosta && rbSec.Checked;
            txtKlasor.Enabled = rbSec.Checked;
            // Convert needs at least one unfinished entry that was probed and is an orthophoto or
            // a DEM, which is the same test Donustur uses to build its queue.
            btnDonustur.Enabled = bosta && isler.Any(i => !i.Bitti && i.Bilgi != null && (i.Bilgi.Ortofoto || i.Bilgi.Dem));
            btnIptal.Enabled = calisiyor;
            btnAc.Enabled = !calisiyor && sonCikti != null;
        }

        // ---------- dosya ekleme ----------
        void SurukleGir(object s, DragEventArgs e)
        {
            // Showing None rejects the drag, so no DragDrop event follows while running, when
            // preparation failed, or for data that is not a file list.
            e.Effect = !calisiyor && gdalHata == null && e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        }
        void Birak(object s, DragEventArgs e)
        {
            if (e.Data.GetData(DataFormats.FileDrop) is string[] yollar) Ekle(yollar);
        }
        void DosyaSec()
        {
            // Needed because the hint label stays clickable even when the buttons are disabled.
            if (calisiyor || gdalHata != null) return;
            using (var d = new OpenFileDialog
            {
                Multiselect = true, Title = Dil.T("Raster dosyaları", "Raster files"),
                Filter = Dil.T("Raster (*.tif;*.tiff;*.jp2)|*.tif;*.tiff;*.jp2|Tüm dosyalar|*.*", "Raster (*.tif;*.tiff;*.jp2)|*.tif;*.tiff;*.jp2|All files|*.*")
            })
                if (d.ShowDialog(this) == DialogResult.OK) Ekle(d.FileNames);
        }
        void KlasorSec()
        {
            // The dialog opens at the current folder. Cancelling with no folder chosen sets the
            // source-folder option back, so "This folder" is never left active without a path.
            using (var d = new FolderBrowserDialog { Description = Dil.T("Çıktı klasörü", "Output folder"), SelectedPath = txtKlasor.Text })
                if (d.ShowDialog(this) == DialogResult.OK) txtKlasor.Text = d.SelectedPath;
                else if (txtKlasor.Text.Length == 0) rbAyni.Checked = true;
            Durumlar();
        }

        /// <summary>
        /// async void so that drop and click handlers can call it. Rows appear at once, and types
        /// and sizes fill in as each file is probed.
        /// </summary>
        async void Ekle(IEnumerable<string> yollar)
        {
            var dosyalar = new List<string>();
            foreach (string y in yollar)
            {
                // Dropped folders add only their top-level matching files, sorted by path;
                // subfolders are not searched.
                if (Directory.Exists(y)) dosyalar.AddRange(Directory.GetFiles(y).Where(UygunMu).OrderBy(f => f));
                else if (File.Exists(y) && UygunMu(y)) dosyalar.Add(y);
            }
            var yeni = new List<Is>();
            foreach (string f in dosyalar)
            {
                // A path already in the list, compared without regard to case, is skipped, so
                // dropping the same file twice adds one row.
                if (isler.Any(i => string.Equals(i.Yol, f, StringComparison.OrdinalIgnoreCase))) continue;
                var i = new Is { Yol = f, Satir = new ListViewItem(new[] { Path.GetFileName(f), "", "", "" }) { ToolTipText = f } };
                isler.Add(i); yeni.Add(i); liste.Items.Add(i.Satir); SatirYaz(i);
            }
            Durumlar();
            // ECW okunamaz; her ECW satırı hata olarak işaretlenir, uyarı bir kez gösterilir.
            var ecwler = yeni.Where(i => Path.GetExtension(i.Yol).Equals(".ecw", StringComparison.OrdinalIgnoreCase)).ToList();
            // ECW entries are marked with an error and taken out of the probe queue. Since their
            // Bilgi stays null, Donustur never picks them up.
            foreach (Is i in ecwler) { i.Hata = Dil.T("ECW açılmıyor: GeoTIFF olarak kaydedin", "ECW not supported: save it as GeoTIFF"); SatirYaz(i); yeni.Remove(i); }
            if (ecwler.Count > 0 && !ecwUyarildi)
            {
                ecwUyarildi = true;
                MessageBox.Show(this, Dil.T(
                    "ECW dosyaları bu programda açılmaz; ECW okuyucunun lisansı programla birlikte dağıtılmasına izin vermiyor.\n\nECW'yi önce ECW okuyabilen bir programda GeoTIFF olarak kaydedin (Netcad, QGIS, Global Mapper…), sonra o GeoTIFF'i buraya bırakın.\n\nNasıl yapılacağı için: tools.example/araclar/raster-cevirici\nYardım: iletisim@tools.example",
                    "ECW files do not open in this program; the ECW reader's licence does not allow it to be distributed with the program.\n\nFirst save the ECW as GeoTIFF in a program that reads ECW (Netcad, QGIS, Global Mapper…), then drop that GeoTIFF here.\n\nHow to: tools.example/araclar/raster-cevirici\nHelp: iletisim@tools.example"),
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            foreach (Is i in yeni)
            {
                try
                {
                    // Probing runs one file after another and cannot be cancelled. The path from
                    // Yol.OkumaYolu is used when it is non-null, otherwise the listed path.
                    i.Bilgi = await Gdal.BilgiAl(Yol.OkumaYolu(i.Yol) ?? i.Yol, CancellationToken.None);
                    // A file that is neither an orthophoto nor a DEM keeps its Bilgi but gets an
                    // error text; Durumlar and Donustur both leave it out.
                    if (!i.Bilgi.Ortofoto && !i.Bilgi.Dem) i.Hata = Dil.T("Desteklenmeyen bant yapısı", "Unsupported band layout");
                }
                catch (Exception x) { i.Hata = Kisa(x.Message); }
                SatirYaz(i); Durumlar();
            }
        }

        /// <summary>
        /// The extension is compared in lower case; names ending in _draleto are never added.
        /// </summary>
        static bool UygunMu(string f) => Uzantilar.Contains(Path.GetExtension(f).ToLowerInvariant())
            && !Path.GetFileNameWithoutExtension(f).EndsWith("_draleto", StringComparison.OrdinalIgnoreCase);

        void SecileniKaldir()
        {
            foreach (ListViewItem s in liste.SelectedItems)
            {
                // Rows are matched to entries by reference, because each Is owns exactly the row
                // it created.
                var i = isler.FirstOrDefault(x => x.Satir == s);
                if (i != null) isler.Remove(i);
                liste.Items.Remove(s);
            }
            Durumlar();
        }

        /// <summary>
        /// A non-null durum replaces only the status column, which is how progress and cancel texts
        /// are shown without touching Hata or Bitti.
        /// </summary>
        void SatirYaz(Is i, string durum = null)
        {
            var b = i.Bilgi;
            i.Satir.SubItems[1].Text = b == null ? "…" : b.Dem ? "DEM" : (b.Ortofoto ? Dil.T("Ortofoto", "Orthophoto") : "?");
            // Size column: width × height with thousand grouping in the current language's
            // culture, for example "12,000 × 8,500" in English or "12.000 × 8.500" in Turkish,
            // followed by Donusturucu.PikselYazi's text for the X pixel size.
            i.Satir.SubItems[2].Text = b == null ? "" : string.Format(Dil.En ? CultureInfo.GetCultureInfo("en-GB") : CultureInfo.GetCultureInfo("tr-TR"), "{0:N0} × {1:N0} · {2}", b.En, b.Boy, Donusturucu.PikselYazi(b.PikselX));
            // Status order is: error first, then the finished output name, then the coordinate
            // system name; without a system it notes whether a .dre was found next to the file; if
            // not yet probed, it shows "reading".
            i.Satir.SubItems[3].Text = durum ?? (i.Hata != null ? Dil.T("Hata: ", "Error: ") + i.Hata
                : (i.Bitti ? "✓ " + Path.GetFileName(i.Cikti)
                : (b != null ? (b.KoordinatVar ? b.SistemAdi : Dil.T("koordinat sistemi yok", "no coordinate system") + (Dre.YolBul(i.Yol) != null ? " (.dre var)" : "")) : Dil.T("okunuyor…", "reading…"))));
            // Red for errors, green for finished files, default text color otherwise.
            i.Satir.ForeColor = i.Hata != null ? Color.Firebrick : (i.Bitti ? Color.ForestGreen : SystemColors.WindowText);
        }

        // ---------- dönüştürme ----------
        async Task Donustur()
        {
            // The queue is a snapshot, so files added or removed during the run do not change it.
            var sira = isler.Where(i => !i.Bitti && i.Bilgi != null && (i.Bilgi.Ortofoto || i.Bilgi.Dem)).ToList();
            if (sira.Count == 0) return;
            var ayar = new Ayar
            {
                Cozunurluk = Cozunurlukler[Math.Max(0, cmbCoz.SelectedIndex)],
                Epsg = txtEpsg.Text.Trim(),
                CiktiKlasoru = rbSec.Checked && txtKlasor.Text.Length > 0 ? txtKlasor.Text : null
            };
            // calisiyor must be set before Durumlar so that all inputs lock for the whole run.
            calisiyor = true;
            iptal = new CancellationTokenSource();
            Durumlar();
            int tamam = 0, hata = 0;
            var sw = Stopwatch.StartNew();
            for (int n = 0; n < sira.Count; n++)
            {
                Is i = sira[n];
                i.Hata = null;
                // A copy of n is taken because every callback posted later must see its own file
                // number; the for loop's n keeps changing.
                int no = n;
                Kayit("── " + Path.GetFileName(i.Yol));
                string mesaj = "";
                // Taken on the UI thread before Task.Run, so the callbacks coming from the pool
                // thread can post their control updates back to it.
                var ui = SynchronizationContext.Current;
                var t0 = sw.Elapsed;
                try
                {
                    // Progress, log lines and cancellation are wired into the conversion; sonuc
                    // gives the output path, warnings and a summary.
                    var sonuc = await Task.Run(() => Donusturucu.Cevir(i.Yol, i.Bilgi, ayar,
                        (p, m) => ui.Post(_ =>
                        {
                            // A null message leaves the last text in place, so the status keeps
                            // showing the latest step.
                            if (m != null) mesaj = m;
                            // For the second of four files at half way (no 1, p 0.5), the bar
                            // value is (1 + 0.5) / 4 × 1000 = 375, clamped to 0…1000.
                            cubuk.Value = Math.Max(0, Math.Min(cubuk.Maximum, (int)((no + p) / sira.Count * cubuk.Maximum)));
                            lblDurum.Text = string.Format("{0}/{1} · {2}", no + 1, sira.Count, mesaj);
                            SatirYaz(i, string.Format("{0:0}% · {1}", p * 100, mesaj));
                        }, null),
                        s => ui.Post(_ => Kayit("   " + s), null), iptal.Token));
                    // Bitti keeps this file out of later runs, and sonCikti moves to the newest
                    // output for the Show output button.
                    i.Bitti = true; i.Cikti = sonCikti = sonuc.Yol; tamam++;
                    foreach (string u in sonuc.Uyari) Kayit("   ⚠ " + u);
                    Kayit("   ✓ " + sonuc.Yol);
                    Kayit("     " + sonuc.Ozet + string.Format(CultureInfo.InvariantCulture, " · {0:0} s", (sw.Elapsed - t0).TotalSeconds));
                }
                catch (OperationCanceledException)
                {
                    Kayit("   " + Dil.T("İptal edildi.", "Cancelled."));
                    SatirYaz(i, Dil.T("İptal edildi", "Cancelled"));
                    // Cancelling stops the whole run; files after this one stay pending without
                    // error.
                    break;
                }
                catch (Exception x) { i.Hata = Kisa(x.Message); hata++; Kayit("   ✗ " + x.Message); }
                SatirYaz(i);
            }
            calisiyor = false;
            // On cancel the bar stays where it stopped; otherwise it is filled.
            cubuk.Value = iptal.IsCancellationRequested ? cubuk.Value : cubuk.Maximum;
            lblDurum.Text = iptal.IsCancellationRequested ? Dil.T("İptal edildi.", "Cancelled.")
                : string.Format(Dil.T("{0} dosya çevrildi{1} · {2:0} s", "{0} file(s) converted{1} · {2:0} s"), tamam, hata > 0 ? Dil.T(", " + hata + " hata", ", " + hata + " error(s)") : "", sw.Elapsed.TotalSeconds);
            Durumlar();
        }

        /// <summary>
        /// Each log line is stamped with the local time, and a line break is added only between
        /// entries, so the log never starts with an empty line.
        /// </summary>
        void Kayit(string s) => txtKayit.AppendText((txtKayit.TextLength > 0 ? Environment.NewLine : "") + DateTime.Now.ToString("HH:mm:ss ") + s);

        /// <summary>
        /// Shortens exception messages for the status column, where long multi-line text would not
        /// fit.
        /// </summary>
        static string Kisa(string m)
        {
            m = m.Replace("\r", " ").Replace("\n", " ");
            // Messages become one line of at most 160 characters; a 200-character message keeps
            // its first 157 characters plus "…".
            return m.Length <= 160 ? m : m.Substring(0, 157) + "…";
        }
    }
}
