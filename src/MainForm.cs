/*
 * Runs the patcher window. When the form is first shown, a background thread loads the manifest,
 * fetches an optional banner, checks whether the patcher needs a self-update and brings the game
 * files up to date. Every progress report and result goes to the UI thread through Post, which
 * stores it in fields and repaints. OnPaint draws the whole face from those fields, and Press
 * hit-tests clicks against the same static rectangles. The _ready and _failed flags decide which
 * buttons are live: RunUpdate clears them before each run, and closing the form cancels the token
 * the worker's downloads check.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;

namespace Pelveno
{
    /// <summary>
    /// Fereastra patcher-ului. It paints its whole face itself, because Mono's DrawToBitmap draws
    /// no child controls; the buttons are painted areas that a mouse click hits.
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// Folder of the running exe, used as the game folder: Updater downloads into it, and the
        /// client and settings program are started from it.
        /// </summary>
        private static readonly string s_dir = Path.GetDirectoryName(Application.ExecutablePath);
        private static readonly Rectangle s_banner = new Rectangle(0, 0, 800, 180);
        /// <summary>
        /// Each button rectangle is used twice: OnPaint fills it and Press hit-tests clicks against
        /// it, so moving one keeps drawing and clicking in step.
        /// </summary>
        private static readonly Rectangle s_start = new Rectangle(20, 340, 160, 40);
        private static readonly Rectangle s_retry = new Rectangle(190, 340, 110, 40);
        private static readonly Rectangle s_settings = new Rectangle(310, 340, 110, 40);
        private static readonly Rectangle s_website = new Rectangle(430, 340, 110, 40);
        private static readonly Rectangle s_shop = new Rectangle(580, 230, 200, 36);
        private static readonly Font s_big = new Font(FontFamily.GenericSansSerif, 20f, FontStyle.Bold);
        private static readonly Font s_bold = new Font(FontFamily.GenericSansSerif, 10f, FontStyle.Bold);
        /// <summary>
        /// One accent color for the default banner, enabled buttons and the filled part of progress
        /// bars.
        /// </summary>
        private static readonly Brush s_accent = new SolidBrush(Color.FromArgb(170, 40, 25));

        /// <summary>
        /// Cancelled when the form closes; its token goes to the worker's Updater, which checks it
        /// after every downloaded chunk.
        /// </summary>
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        private Image _banner;
        private Manifest _manifest;
        /// <summary>
        /// Latest progress report, replaced whole on the UI thread; it starts empty so the first
        /// paint has values to draw.
        /// </summary>
        private UpdaterProgress _last = new UpdaterProgress();
        private string _status = "", _result;
        /// <summary>
        /// _ready enables Start and _failed shows Retry; outside RunUpdate they change only inside
        /// Post callbacks on the UI thread.
        /// </summary>
        private bool _ready, _failed;

        /// <summary>Only sizes the form; the update starts when it is first shown.</summary>
        public MainForm()
        {
            Text = "Pelveno";
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(800, 500);
            DoubleBuffered = true;
            BackColor = Color.FromArgb(24, 20, 18);
            Font = new Font(FontFamily.GenericSansSerif, 9f);
        }

        /// <summary>Arata imaginea de la path ca banner (the screenshot mode's third argument).</summary>
        public void Preview(string path)
        {
            // A banner named in the manifest replaces this image later; if the manifest names
            // none, this image stays.
            _banner = Image.FromFile(path);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Starting here rather than in the constructor means the window handle already exists,
            // which BeginInvoke in Post needs.
            RunUpdate();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            _cts.Cancel();
            base.OnFormClosing(e);
        }

        private void RunUpdate()
        {
            // Clearing both flags at once, on the UI thread, disables Start and hides Retry, so a
            // second click on Retry cannot start another worker.
            _ready = _failed = false;
            _result = null;
            // A background thread, so a worker still blocked in a download does not keep the
            // process alive after the window closes.
            new Thread(Work) { IsBackground = true }.Start();
        }

        /// <summary>The same steps as Program.RunCli, on a background thread.</summary>
        private void Work()
        {
            try
            {
                // Each report is marshalled to the UI thread, where it replaces _last and the
                // status line.
                var up = new Updater(s_dir, p => Post(() => { _last = p; _status = p.Status; }), _cts.Token);
                var manifest = up.LoadManifest();
                Image banner = null;
                if (manifest.banner != null)
                    using (var web = new WebClient())
                        banner = Image.FromStream(new MemoryStream(web.DownloadData(up.BaseUrl + manifest.banner)));
                // If no banner was downloaded, the ?? keeps any preview image.
                Post(() => { _manifest = manifest; _banner = banner ?? _banner; });
                // When the exe's md5 differs, the new patcher has been saved next to the exe; the
                // window starts the new one and closes without touching the game files.
                if (up.UpdateSelf(manifest, Application.ExecutablePath))
                {
                    Program.StartNewPatcher();
                    Post(Close);
                    return;
                }
                // While the client process is running, nothing is downloaded; Start is enabled
                // only if every file already matches the manifest.
                if (Process.GetProcessesByName("metin2client").Length > 0)
                {
                    // jocul e deschis: nu se descarca nimic peste fisierele lui
                    bool outOfDate = up.OutOfDate(manifest).Count > 0;
                    Post(() => { _status = Texts.Get(outOfDate ? "game_running" : "ready_second"); _ready = !outOfDate; });
                    return;
                }
                up.UpdateGame(manifest);
                // Posts run in the order they were queued, so here _last already holds
                // UpdateGame's final report. A non-zero AllTotal means bytes were fetched, e.g.
                // one 5 MB file gives progress_done; nothing to fetch gives ready_short.
                Post(() => { _ready = true; _result = _last.AllTotal > 0 ? "progress_done" : "ready_short"; });
            }
            catch (Exception e)
            {
                // Network errors, file access errors and anything else map to three messages; only
                // the last one includes the exception text.
                string text = e is WebException ? Texts.Get("error_server")
                    : e is IOException || e is UnauthorizedAccessException ? Texts.Get("error_files")
                    : Texts.Get("error_other") + e.Message;
                Post(() => { _status = text; _failed = true; _result = "progress_failed"; });
            }
        }

        /// <summary>Runs the change on the UI thread and repaints; once the form is closed it is dropped.</summary>
        private void Post(Action change)
        {
            // BeginInvoke throws InvalidOperationException once the handle is gone, so reports the
            // worker sends after closing are dropped.
            try { BeginInvoke(new Action(() => { change(); Invalidate(); })); }
            catch (InvalidOperationException) { }
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            // a program or a browser that cannot be started must not take the patcher down
            try { Press(e.Location); }
            catch (System.ComponentModel.Win32Exception error) { MessageBox.Show(error.Message, "Pelveno", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        /// <summary>
        /// The checks run in order and only one branch fires; a click on a disabled or hidden
        /// button does nothing.
        /// </summary>
        private void Press(Point at)
        {
            if (s_start.Contains(at) && _ready)
            {
                // Checking first gives a readable warning instead of a Win32Exception from
                // Process.Start.
                if (!File.Exists(Path.Combine(s_dir, "metin2client.exe")))
                {
                    MessageBox.Show(Texts.Get("missing_client"), "Pelveno", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                Launch("metin2client.exe");
                Close();
            }
            else if (s_retry.Contains(at) && _failed) RunUpdate();
            else if (s_settings.Contains(at)) Launch("config.exe");
            else if (s_website.Contains(at) && _manifest?.website != null) Process.Start(_manifest.website);
            else if (s_shop.Contains(at) && _manifest?.itemshop != null) Process.Start(_manifest.itemshop);
        }

        private static void Launch(string name)
        {
            // UseShellExecute false starts the exe directly, and the working directory lets its
            // relative paths resolve inside the game folder.
            Process.Start(new ProcessStartInfo(Path.Combine(s_dir, name)) { WorkingDirectory = s_dir, UseShellExecute = false });
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(BackColor);
            if (_banner != null) g.DrawImage(_banner, s_banner);
            else
            {
                g.FillRectangle(s_accent, s_banner);
                Centered(g, Texts.Get("banner_default"), s_big, s_banner);
            }

            // The reference is read once, so every line drawn in this paint comes from the same
            // report.
            var p = _last;
            g.DrawString(_status, s_bold, Brushes.White, new RectangleF(20, 186, 530, 40));
            string file = Texts.Get("file") + ": " + p.CurrentFile;
            if (p.FileTotal > 0) file += "   " + Megabytes(p.FileDone, p.FileTotal);
            // Example: 2097152 bytes per second shows as 2.0 MB/s.
            if (p.BytesPerSecond > 0) file += "   " + string.Format(Texts.Culture, "{0:N1} MB/s", p.BytesPerSecond / 1048576);
            Bar(g, 228, file, p.FileDone, p.FileTotal);
            Bar(g, 272, Texts.Get("total") + ": " + (p.AllTotal > 0 ? Megabytes(p.AllDone, p.AllTotal) : ""), p.AllDone, p.AllTotal);
            // _result holds a text key, translated only when painted.
            if (_result != null) g.DrawString(Texts.Get(_result), Font, Brushes.Gainsboro, 20, 312);

            // Start is always drawn but stays gray until _ready; Retry is drawn only after a
            // failure.
            Button(g, s_start, "start", _ready);
            if (_failed) Button(g, s_retry, "retry", true);
            Button(g, s_settings, "settings", true);
            Button(g, s_website, "website", true);

            g.DrawString(Texts.Upper(Texts.Get("itemshop")), s_bold, Brushes.White, 580, 200);
            Button(g, s_shop, "visit_shop", true);

            g.DrawString(Texts.Upper(Texts.Get("events")), s_bold, Brushes.White, 580, 290);
            var now = DateTime.UtcNow;
            // Events already past are dropped. The time left splits into whole hours and the
            // minutes part, e.g. 26 h 30 min gives 26 and 30, so days fold into the hour count.
            var events = (_manifest?.events ?? Enumerable.Empty<ManifestEvent>())
                .Select(ev => new { ev.name, left = DateTime.Parse(ev.end, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal) - now })
                .Where(ev => ev.left > TimeSpan.Zero)
                .Select(ev => ev.name + "\n" + string.Format(Texts.Culture, Texts.Get("ends_in"), (int)ev.left.TotalHours, ev.left.Minutes));
            // DefaultIfEmpty shows the placeholder when there are no events or all have ended.
            Lines(g, events.DefaultIfEmpty(Texts.Get("no_events")), new RectangleF(580, 315, 200, 180));

            g.DrawString(Texts.Upper(Texts.Get("news")), s_bold, Brushes.White, 20, 400);
            var news = _manifest?.news ?? Enumerable.Empty<string>();
            Lines(g, news.DefaultIfEmpty(Texts.Get("no_news")), new RectangleF(20, 425, 520, 70));
        }

        private static string Megabytes(long done, long total)
        {
            // Converts bytes to MB with one decimal, e.g. 1572864 of 3145728 gives 1.5 / 3.0 MB in
            // a culture that uses a dot.
            return string.Format(Texts.Culture, "{0:N1} / {1:N1} MB", done / 1048576.0, total / 1048576.0);
        }

        private void Bar(Graphics g, int y, string caption, long done, long total)
        {
            g.DrawString(caption, Font, Brushes.Gainsboro, 20, y);
            g.FillRectangle(Brushes.DimGray, 20, y + 20, 520, 12);
            // Clamping done to total keeps the fill inside the 520 px track; with total 0 only the
            // empty track is drawn. Example: 50 of 200 bytes fills 130 px.
            if (total > 0) g.FillRectangle(s_accent, 20, y + 20, (int)(520 * Math.Min(done, total) / total), 12);
        }

        private void Button(Graphics g, Rectangle area, string key, bool enabled)
        {
            g.FillRectangle(enabled ? s_accent : Brushes.DimGray, area);
            Centered(g, Texts.Upper(Texts.Get(key)), s_bold, area);
        }

        private static void Centered(Graphics g, string text, Font font, Rectangle area)
        {
            using (var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                g.DrawString(text, font, Brushes.White, area, format);
        }

        /// <summary>Scrie randurile unul sub altul, rupte la latimea zonei, cat incap.</summary>
        private void Lines(Graphics g, IEnumerable<string> lines, RectangleF area)
        {
            float y = area.Top;
            foreach (string line in lines)
            {
                // Measures with wrapping at the area's width, so a multi-line entry takes its real
                // height.
                var size = g.MeasureString(line, Font, (int)area.Width);
                // Stops at the first entry that would cross the bottom edge, so later entries are
                // left out rather than cut in half.
                if (y + size.Height > area.Bottom) break;
                g.DrawString(line, Font, Brushes.Gainsboro, new RectangleF(area.Left, y, area.Width, size.Height));
                y += size.Height + 4;
            }
        }
    }
}
