/*
 * Runs the PocketLab installer, either as a Windows Forms dialog or silently from the command
 * line. Main reads the /server=, /key=, /dir= and /silent switches. In silent mode it calls
 * Core.Install directly and writes the result to a log in the temp folder; otherwise it shows
 * SetupForm. The form gathers a key and a destination, and Recheck gates the install button on
 * every edit. Go runs Core.Install on a background thread, and progress comes back through
 * SetStatus marshalled to the UI thread. The worker and launch fields carry the form's state:
 * worker is set while an install runs, and launch is set once it succeeds, which turns the button
 * into a launcher.
 */
using System;
using System.IO;
using System.Text;
using System.Diagnostics;
using System.Net;
using System.Threading;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PocketLabSetup
{
    class SetupForm : Form
    {
        /// <summary>
        /// key is forced to upper case as it is typed; dest holds the full target folder, drive
        /// root plus "PocketLab" by default.
        /// </summary>
        TextBox key = new TextBox(), dest = new TextBox();
        Field keyF, destF;
        RBtn browse = new RBtn(), go = new RBtn(), close = new RBtn();
        Label info, status;
        Bar bar;
        /// <summary>
        /// worker is non-null while an install is running, and Recheck keeps the button disabled
        /// during that time.
        /// </summary>
        Thread worker;
        /// <summary>
        /// launch is the command returned by Core.Install; once set, a click on the main button
        /// starts the app instead of installing again.
        /// </summary>
        string launch;
        /// <summary>
        /// Builds a label with a transparent background, so the form's painted white shows through.
        /// </summary>
        static Label L(string text, int x, int y, int w, int h, Font f, Color c)
        {
            return new Label() { Text = text, Left = x, Top = y, Width = w, Height = h, Font = f, ForeColor = c, BackColor = Color.Transparent };
        }
        public SetupForm(string presetKey, string presetDir)
        {
            Text = "Установка PocketLab";
            ClientSize = new Size(560, 452);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            BackColor = Color.White;
            Font = Fonts.R(9.5f);
            DoubleBuffered = true;
            Font captionF = Fonts.S(9.5f);
            var tag = L("ИИ на вашем компьютере: чат, картинки, речь, документы", 84, 58, 440, 22, Font, Ui.Muted);
            var msz = TextRenderer.MeasureText("Pocket", Fonts.X(21f), new Size(400, 60), TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
            // The wordmark is centred vertically on y=41 with 18px of padding. For example, a
            // measured height of 38 gives titleY = 41 - 28 = 13, and the tagline then sits at 13 +
            // 38 - 1 = 50, just under the wordmark.
            titleY = 41 - (msz.Height + 18) / 2;
            tag.Top = titleY + msz.Height - 1;

            // The caption is measured plus 4px so the grey hint can start 6px after its real
            // width.
            int kw = TextRenderer.MeasureText("Ключ покупателя", captionF).Width + 4;
            var keyLab = L("Ключ покупателя", 28, 96, kw, 20, captionF, Ui.Ink);
            var keyHint = L("пришёл на почту после оплаты", 28 + kw + 6, 97, 300, 20, Fonts.R(9f), Ui.Muted);
            key.BorderStyle = BorderStyle.None; key.Font = Fonts.S(11f); key.CharacterCasing = CharacterCasing.Upper;
            key.Text = presetKey ?? ""; key.ForeColor = Ui.Ink; key.BackColor = Color.White;
            keyF = new Field(key) { Left = 28, Top = 118, Width = 504, Height = 40 };

            int dw = TextRenderer.MeasureText("Куда установить", captionF).Width + 4;
            var destLab = L("Куда установить", 28, 174, dw, 20, captionF, Ui.Ink);
            var destHint = L("флешка или папка на диске", 28 + dw + 6, 175, 300, 20, Fonts.R(9f), Ui.Muted);
            dest.BorderStyle = BorderStyle.None; dest.Font = Fonts.R(10f); dest.ForeColor = Ui.Ink; dest.BackColor = Color.White;
            destF = new Field(dest) { Left = 28, Top = 196, Width = 396, Height = 40 };
            browse.Text = "Обзор…"; browse.Font = captionF; browse.Left = 432; browse.Top = 196; browse.Width = 100; browse.Height = 40;
            browse.Click += Browse;
            string def = null;
            // The loop does not stop at the first match, so the default is the last ready
            // removable or fixed drive in enumeration order. Drives that throw while being queried
            // are skipped.
            foreach (DriveInfo di in DriveInfo.GetDrives())
            {
                try { if (di.IsReady && (di.DriveType == DriveType.Removable || di.DriveType == DriveType.Fixed)) def = Path.Combine(di.RootDirectory.FullName, "PocketLab"); }
                catch { }
            }
            // A /dir= preset wins over the detected default, and an empty field is the last
            // resort.
            dest.Text = presetDir ?? def ?? "";

            info = L("", 28, 252, 504, 56, Font, Ui.Muted);
            // A maximum of 1000 gives the progress fraction a resolution of 0.1%.
            bar = new Bar() { Left = 28, Top = 320, Width = 504, Height = 8, Maximum = 1000 };
            status = L("", 28, 334, 504, 56, Font, Ui.Muted);

            go.Text = "Установить"; go.Primary = true; go.Font = captionF; go.Left = 284; go.Top = 398; go.Width = 148; go.Height = 40;
            go.Click += Go;
            close.Text = "Закрыть"; close.Font = captionF; close.Left = 440; close.Top = 398; close.Width = 92; close.Height = 40;
            // The cancel flag is raised before closing, so a running Core.Install can see it while
            // the background thread is torn down with the process.
            close.Click += delegate { Core.Cancel = true; Close(); };

            Controls.AddRange(new Control[] { tag, keyLab, keyHint, keyF, destLab, destHint, destF, browse, info, bar, status, go, close });
            dest.TextChanged += delegate { Recheck(); };
            key.TextChanged += delegate { Recheck(); };
            AcceptButton = go;
            Recheck();
            // Once the form is visible, the caret moves to the end of any preset key instead of
            // leaving it selected.
            Shown += delegate { key.SelectionStart = key.TextLength; key.SelectionLength = 0; };
        }

        /// <summary>
        /// The value 18 is only a default; the constructor overwrites it before the first paint.
        /// </summary>
        int titleY = 18;
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var p = Ui.Round(new Rectangle(28, 22, 44, 44), 10))
            using (var b = new SolidBrush(Ui.Primary)) g.FillPath(b, p);
            // logo mark
            using (var path = new GraphicsPath(FillMode.Alternate))
            {
                // The logo is drawn in a 48-unit design space with two figures. Alternate fill
                // mode makes the smaller inner figure a hole in the outer one.
                path.StartFigure();
                path.AddLine(18, 14, 34.5f, 14);
                path.AddArc(23, 14, 23, 23, -90, 180);
                path.AddLine(34.5f, 37, 27, 37);
                path.AddLine(27, 37, 27, 50);
                path.AddLine(27, 50, 18, 50);
                path.CloseFigure();
                path.StartFigure();
                path.AddLine(27, 22, 27, 29);
                path.AddLine(27, 29, 34, 29);
                path.AddArc(30.5f, 22, 7, 7, 90, -180);
                path.CloseFigure();
                using (var mx = new Matrix())
                {
                    // Matrix operations prepend, so points are scaled by 33/48 first and then
                    // shifted. For example, (18,14) becomes (12.375, 9.625) and then (40.375,
                    // 31.625), inside the blue square.
                    mx.Translate(28, 22); mx.Scale(33 / 48f, 33 / 48f);
                    path.Transform(mx);
                    g.FillPath(Brushes.White, path);
                }
            }
            // the wordmark
            Font logoF = Fonts.X(21f);
            int w1 = TextRenderer.MeasureText(g, "Pocket", logoF, new Size(400, 40), TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;
            TextRenderer.DrawText(g, "Pocket", logoF, new Point(84, titleY), Color.Black, TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
            // "Lab" starts exactly at the measured width of "Pocket"; NoPadding on both calls
            // keeps the two parts flush.
            TextRenderer.DrawText(g, "Lab", logoF, new Point(84 + w1, titleY), Color.Black, TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
        }

        void Recheck()
        {
            // CheckDestination returns null when the folder is acceptable, or a message that
            // replaces the info text in the error colour.
            string why = Core.CheckDestination(dest.Text, 0);
            info.Text = why ?? "Для установки нужно около 4 ГБ свободного места. Точный объём проверяется перед скачиванием. Модели скачиваются отдельно в программе.";
            info.ForeColor = why != null ? Ui.Err : Ui.Muted;
            // All three conditions must hold: no install running, the destination accepted, and
            // the key passing KeyLooksValid.
            go.Enabled = worker == null && why == null && Core.KeyLooksValid(key.Text);
        }
        void Browse(object s, EventArgs e)
        {
            using (var fb = new FolderBrowserDialog() { Description = "Выберите диск или папку для PocketLab", ShowNewFolderButton = true })
            {
                if (fb.ShowDialog() == DialogResult.OK)
                    dest.Text = Path.Combine(fb.SelectedPath, fb.SelectedPath.Length <= 3 ? "PocketLab" : "");
            }
        }
        /// <summary>
        /// SetStatus is called from the worker thread. It re-posts itself through BeginInvoke and
        /// sets the controls on the UI thread. A fraction of 0.25 gives a bar value of 250, and 1.2
        /// is capped at 1000.
        /// </summary>
        void SetStatus(string t, double f)
        {
            if (InvokeRequired) { BeginInvoke((Core.Progress)SetStatus, t, f); return; }
            status.Text = t;
            // The fraction is clamped, so an overshoot fills the bar rather than throwing.
            bar.Value = (int)Math.Max(0, Math.Min(bar.Maximum, f * bar.Maximum));
        }
        void Go(object s, EventArgs e)
        {
            // This is the second click after a successful install. The form closes whether or not
            // the start succeeds.
            if (launch != null)
            {
                try { Process.Start(new ProcessStartInfo(launch) { UseShellExecute = true }); }
                catch (Exception ex) { MessageBox.Show(this, "Не удалось запустить PocketLab: " + ex.Message, "PocketLab", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
                Close(); return;
            }
            go.Enabled = false;
            key.Enabled = dest.Enabled = browse.Enabled = false;
            Core.Cancel = false;
            // The key and folder are copied on the UI thread because the worker must not read the
            // controls.
            string k = key.Text, d = dest.Text;
            worker = new Thread(delegate()
            {
                try
                {
                    string cmd;
                    // Core.Install returns the installed version and outputs the launch command;
                    // failures arrive as exceptions.
                    string ver = Core.Install(k, d, SetStatus, out cmd);
                    launch = cmd;
                    // The window may have been closed meanwhile; a gone form takes no more posts.
                    if (IsDisposed) return;
                    BeginInvoke(new Action(delegate
                    {
                        status.Text = "Версия " + ver + " установлена. Запустите PocketLab и скачайте модели на вкладке «Модели».";
                        bar.Value = bar.Maximum;
                        go.Text = "Запустить";
                        go.Enabled = true;
                        worker = null;
                    }));
                }
                catch (Exception ex)
                {
                    // A SetupError message is shown as is; any other exception gets a generic
                    // prefix.
                    string why = (ex is SetupError) ? ex.Message : "Не удалось установить: " + ex.Message;
                    if (IsDisposed) return;
                    BeginInvoke(new Action(delegate
                    {
                        MessageBox.Show(this, why, "PocketLab", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        status.Text = ""; bar.Value = 0;
                        // After a failure the inputs are unlocked and worker is cleared before
                        // Recheck, so the button state is computed again.
                        key.Enabled = dest.Enabled = browse.Enabled = true;
                        worker = null;
                        Recheck();
                    }));
                }
            });
            // As a background thread, the worker does not keep the process alive after the window
            // closes.
            worker.IsBackground = true;
            worker.Start();
        }
    }

    static class Program
    {
        /// <summary>
        /// Returns the text after the first case-insensitive "/name=" match, or null if there is
        /// none. For /key=ABC, it skips the 4 characters of "/key=" less one... Substring(3 + 2)
        /// removes "/key=" and returns "ABC".
        /// </summary>
        static string Arg(string[] a, string name)
        {
            foreach (string x in a)
                if (x.StartsWith("/" + name + "=", StringComparison.OrdinalIgnoreCase)) return x.Substring(name.Length + 2);
            return null;
        }
        [STAThread]
        static int Main(string[] args)
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            string srv = Arg(args, "server");
            // An empty /server= value leaves Core.Server unchanged.
            if (!string.IsNullOrEmpty(srv)) Core.Server = srv;
            bool silent = false;
            // /silent is matched exactly, case-insensitively, and may appear anywhere in the
            // arguments.
            foreach (string a in args) if (a.Equals("/silent", StringComparison.OrdinalIgnoreCase)) silent = true;
            string presetKey = Arg(args, "key"), presetDir = Arg(args, "dir");
            if (silent)
            {
                string log = Path.Combine(Path.GetTempPath(), "PocketLab-Setup.log");
                try
                {
                    string cmd;
                    // In silent mode the progress callback discards every update; only the log and
                    // the exit code report the outcome.
                    string ver = Core.Install(presetKey, presetDir, delegate { }, out cmd);
                    // The log is written as UTF-8 without a byte-order mark: "OK <version>", a
                    // line break, and then the launch command; a failure is written as "FAIL
                    // <message>".
                    File.WriteAllText(log, "OK " + ver + "\r\n" + cmd, new UTF8Encoding(false));
                    return 0;
                }
                catch (Exception ex)
                {
                    File.WriteAllText(log, "FAIL " + ex.Message, new UTF8Encoding(false));
                    return 1;
                }
            }
            // Fonts.Load runs before the form is built, because the SetupForm constructor already
            // uses Fonts.R, Fonts.S and Fonts.X.
            Fonts.Load();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new SetupForm(presetKey, presetDir));
            return 0;
        }
    }
}
