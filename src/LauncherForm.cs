/*
 * Shows the launcher window, fetches the feed's manifest, then installs or updates the game or the
 * launcher itself and starts the game. Background work runs through Work and returns to the UI
 * thread through Ui, so field m is filled on a worker and first read in Loaded. Play either starts
 * the installed game or installs it. Install joins the parts into one zip, checks its SHA-256,
 * unpacks it and records the version. Draw paints the screen and also renders the PNGs saved for
 * --shot and --shot-progress.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace FreightTrain.Launcher
{
    /// <summary>The launcher's window. It draws itself.</summary>
    class LauncherForm : Form
    {
        readonly Options opt;
        readonly string root;
        /// <summary>
        /// Clickable regions with their handlers; Draw takes hits[0] as the play button.
        /// </summary>
        readonly Hit[] hits;
        /// <summary>
        /// Null until the manifest has loaded; Play and Draw check for that.
        /// </summary>
        Manifest m;
        /// <summary>
        /// Null when version.txt is absent, which makes the button read Install.
        /// </summary>
        string installed;
        /// <summary>
        /// Bytes downloaded so far over all parts, measured against m.Size; the worker writes it
        /// and Draw reads it.
        /// </summary>
        long done;
        /// <summary>
        /// Set before an install or self-update starts; it blocks Play, greys the button and shows
        /// the progress bar.
        /// </summary>
        bool busy;

        public LauncherForm(Options o)
        {
            opt = o;
            root = Program.Home(o);
            string v = Path.Combine(root, "version.txt");
            // Trim drops a trailing newline so the text compares equal to m.Version.
            if (File.Exists(v)) installed = File.ReadAllText(v).Trim();
            hits = new[] { new Hit { Id = "play", Rect = new RectangleF(392, 300, 144, 40), Click = Play } };
            Text = Program.WindowTitle;
            ClientSize = new Size(560, 360);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            DoubleBuffered = true;
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            Work(() =>
            {
                Uri u = new Uri(new Uri(opt.Feed), "manifest.json");
                using (WebClient w = new WebClient { Encoding = Encoding.UTF8 }) m = Manifest.Parse(w.DownloadString(u), u);
                Ui(Loaded);
            });
        }

        void Loaded()
        {
            Invalidate();
            if (m.LauncherVersion != null && !opt.NoSelfUpdate && !opt.Updated && new Version(m.LauncherVersion) > GetType().Assembly.GetName().Version) { busy = true; Work(SelfUpdate); return; }
            if (opt.Shot != null) { Save(opt.Shot); Close(); return; }
            // Runs the handler whose Id matches --auto, as if it were clicked, so --auto play
            // calls Play.
            foreach (Hit h in hits) if (h.Id == opt.Auto) h.Click();
        }

        void Play()
        {
            if (m == null || busy) return;
            // Matching versions start the game with no download.
            if (installed == m.Version) { Start(); return; }
            busy = true;
            Work(Install);
        }

        void Install()
        {
            string zip = Path.Combine(root, "download.zip"), game = Path.Combine(root, "game");
            Directory.CreateDirectory(root);
            byte[] buf = new byte[65536];
            using (WebClient w = new WebClient())
            using (FileStream o = File.Create(zip))
                foreach (string f in m.Parts.Count > 0 ? m.Parts.ConvertAll(p => p.File).ToArray() : new[] { m.File })
                    using (Stream s = w.OpenRead(m.Resolve(f)))
                        for (int n; (n = s.Read(buf, 0, buf.Length)) > 0; Progress()) { o.Write(buf, 0, n); done += n; }
            // Checked before the old game is deleted, so a damaged download throws through Work
            // and leaves the previous install and version.txt as they were.
            Check(zip, m.Sha256);
            if (Directory.Exists(game)) Directory.Delete(game, true);
            ZipFile.ExtractToDirectory(zip, game);
            // Written only after extraction succeeds.
            File.WriteAllText(Path.Combine(root, "version.txt"), m.Version);
            File.Delete(zip);
            Ui(Start);
        }

        /// <summary>The download waits for the picture of --shot-progress.</summary>
        void Progress()
        {
            // When done reaches half of m.Size, for example 500 of 1000 bytes, Invoke holds the
            // worker until the PNG is saved. Setting the option to null means the picture is taken
            // only once.
            if (opt.ShotProgress != null && done * 2 >= m.Size) { Invoke(new Action(() => Save(opt.ShotProgress))); opt.ShotProgress = null; }
            Ui(Invalidate);
        }

        void Save(string file)
        {
            using (Bitmap b = new Bitmap(ClientSize.Width, ClientSize.Height))
            {
                using (Graphics g = Graphics.FromImage(b)) Draw(g);
                b.Save(file, System.Drawing.Imaging.ImageFormat.Png);
            }
        }

        static void Check(string file, string sha256)
        {
            // BitConverter gives hex such as AB-CD; the dashes are removed and the text is
            // compared to the manifest hash without regard to case.
            using (SHA256 h = SHA256.Create())
            using (FileStream s = File.OpenRead(file))
                if (!string.Equals(BitConverter.ToString(h.ComputeHash(s)).Replace("-", ""), sha256, StringComparison.OrdinalIgnoreCase))
                    throw new Exception("The download is damaged (" + Path.GetFileName(file) + ").");
        }

        void SelfUpdate()
        {
            string exe = GetType().Assembly.Location, tmp = exe + ".new";
            using (WebClient w = new WebClient()) w.DownloadFile(m.Resolve(m.LauncherFile), tmp);
            Check(tmp, m.LauncherSha256);
            // Clears the .old copy left by an earlier update, because File.Move throws when its
            // target exists.
            File.Delete(exe + ".old");
            File.Move(exe, exe + ".old");
            File.Move(tmp, exe);
            // Passes the original arguments on, each one quoted, with --updated added.
            Run(exe, string.Join(" ", Array.ConvertAll(opt.Raw, a => "\"" + a + "\"")) + " --updated", "");
            Ui(Close);
        }

        void Start()
        {
            string game = Path.Combine(root, "game");
            // The game runs with its own folder as the working directory.
            Run(Path.Combine(game, "FreightTrain.exe"), "", game);
            Close();
        }

        static void Run(string exe, string args, string dir) { Process.Start(new ProcessStartInfo(exe, args) { WorkingDirectory = dir, UseShellExecute = false }); }

        /// <summary>Runs a on the UI thread; its error goes to Program.Crash (Mono keeps it for EndInvoke).</summary>
        void Ui(Action a) { BeginInvoke(new Action(() => { try { a(); } catch (Exception e) { Application.OnThreadException(e); } })); }

        /// <summary>Runs a off the UI thread; its error is raised on the UI thread.</summary>
        void Work(Action a) { ThreadPool.QueueUserWorkItem(_ => { try { a(); } catch (Exception e) { Ui(() => Application.OnThreadException(e)); } }); }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            // Every hit that contains the point fires.
            foreach (Hit h in hits) if (h.Rect.Contains(e.Location)) h.Click();
        }

        protected override void OnPaint(PaintEventArgs e) { Draw(e.Graphics); }

        void Draw(Graphics g)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = TextRenderingHint.AntiAlias;
            using (Brush bg = new LinearGradientBrush(ClientRectangle, Color.FromArgb(24, 34, 48), Color.FromArgb(64, 44, 30), 90f)) g.FillRectangle(bg, ClientRectangle);
            using (Font big = new Font(FontFamily.GenericSansSerif, 18f, FontStyle.Bold), f = new Font(FontFamily.GenericSansSerif, 10f))
            {
                g.DrawString("Freight Train", big, Brushes.White, 22, 16);
                // Size is shown in MB as bytes divided by 1048576, so 1572864 bytes reads 1.5.
                g.DrawString((m == null ? "Loading the version list..." : "Latest version: " + m.Version + ", " + m.Date + ", " + (m.Size / 1048576.0).ToString("0.0##") + " MB")
                    + "\nInstalled version: " + (installed ?? "none") + (m == null ? "" : "\n\n" + string.Join("\n", m.Notes)), f, Brushes.White, new RectangleF(24, 60, 512, 230));
                // busy is set only after m has loaded.
                if (busy && m.Size > 0)
                {
                    g.FillRectangle(Brushes.DimGray, 24, 312, 350, 16);
                    // The bar fills in proportion to done over m.Size and is capped at its full
                    // 350-pixel width; 500 of 1000 bytes gives 175.
                    g.FillRectangle(Brushes.Orange, 24, 312, Math.Min(350, 350f * done / m.Size), 16);
                }
                Hit p = hits[0];
                g.FillRectangle(busy || m == null ? Brushes.Gray : Brushes.DarkOrange, p.Rect);
                // Shows Install when nothing is installed, Update when the installed version
                // differs from the manifest's, and Play otherwise.
                g.DrawString(installed == null ? "Install" : m != null && installed != m.Version ? "Update" : "Play", big, Brushes.White, p.Rect, new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center });
            }
        }
    }
}
