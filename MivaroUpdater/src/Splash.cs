/*
 * Shows a borderless splash, runs the update on a background thread once the window is shown, then
 * starts the client from the directory the update returns and closes. The worker thread never
 * touches the form directly: every status change and the final hand-off go through BeginInvoke, so
 * the fields used by painting and the timer change only on the UI thread. The timer does nothing
 * until ready is set. It then starts the client after a short delay and watches it until it exits
 * with code zero or 20 seconds pass. A named mutex in Main keeps a second copy from opening.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

internal sealed class Splash : Form {
    private readonly Stopwatch clock = new Stopwatch();
    private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
    private Process game;
    private string activeDir;
    private Image logo;
    private string status = "Verificando atualizacoes...";
    /// <summary>
    /// A value of -1 hides the progress bar, and other values are read as percentages.
    /// </summary>
    private int progress = -1;
    /// <summary>
    /// While this is true the player cannot close the window. It is cleared on both success and
    /// failure.
    /// </summary>
    private bool busy = true;
    private bool ready;

    public Splash() {
        Text = "Naruto Online Mivaro";
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(500, 226);
        BackColor = Color.FromArgb(23, 23, 23);
        TopMost = true;
        ShowInTaskbar = true;
        DoubleBuffered = true;
        using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("MivaroLogo")) {
            if (stream == null) throw new InvalidOperationException("Logo indisponivel.");
            // The image is copied into a new Bitmap so it no longer depends on the resource
            // stream, which is disposed at the end of this block.
            using (var image = Image.FromStream(stream))
                logo = new Bitmap(image);
        }
        timer.Interval = 100;
        timer.Tick += Tick;
        // The work starts only after Shown, so the window handle exists before the worker calls
        // BeginInvoke.
        Shown += (sender, args) => new Thread(Work) { IsBackground = true }.Start();
        FormClosing += (sender, args) => {
            // Only closes started by the user are cancelled, so calls to Close from code still go
            // through.
            if (busy && args.CloseReason == CloseReason.UserClosing) args.Cancel = true;
        };
    }

    private void Work() {
        try {
            // A running process with either name stops the work before the update is run.
            if (Process.GetProcessesByName("otclient").Length > 0 || Process.GetProcessesByName("MivaroLauncher").Length > 0) throw new InvalidOperationException("Feche todos os OTClients antes de atualizar.");
            string root = AppDomain.CurrentDomain.BaseDirectory;
            // The callback runs on the worker thread, so the new message and percentage are posted
            // to the UI thread and repainted there.
            activeDir = Updater.Run(root, (message, pct) => BeginInvoke(new MethodInvoker(() => { status = message; progress = pct; Invalidate(); })));
            BeginInvoke(new MethodInvoker(() => {
                busy = false;
                ready = true;
                // The clock starts here, so the 350 ms launch delay and the 20 s limit count from
                // the end of the update.
                clock.Start();
                timer.Start();
            }));
        } catch (Exception ex) {
            // BeginInvoke throws InvalidOperationException once the form's handle is gone, and the
            // error is then dropped because there is no window left to show it in.
            try { BeginInvoke(new MethodInvoker(() => {
                busy = false;
                TopMost = false;
                MessageBox.Show(this, ex.Message + "\n\nConfira sua conexao com patch-server.example e abra novamente o Mivaro. Os downloads parciais serao reaproveitados quando possivel. A versao ativa nao sera substituida por uma atualizacao incompleta.", "Mivaro - Atualizacao", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
            })); } catch (InvalidOperationException) { }
        }
    }

    protected override void OnPaint(PaintEventArgs e) {
        base.OnPaint(e);
        e.Graphics.DrawImage(logo, new Rectangle(30, 18, 440, 171));
        using (var border = new Pen(Color.FromArgb(125, 78, 39))) e.Graphics.DrawRectangle(border, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
        using (var font = new Font("Segoe UI", 10))
        using (Brush fore = new SolidBrush(Color.FromArgb(185, 185, 185)), track = new SolidBrush(Color.FromArgb(51, 51, 51)), bar = new SolidBrush(Color.FromArgb(190, 114, 50)))
        using (var format = new StringFormat { Alignment = StringAlignment.Center }) {
            e.Graphics.DrawString(status, font, fore, new RectangleF(0, 190, 500, 26), format);
            if (progress >= 0) {
                e.Graphics.FillRectangle(track, 30, 216, 440, 3);
                // The arithmetic is integer, so 50 gives 220 px and 1 gives 4 px. Anything above
                // 100 is capped at the full 440 px.
                e.Graphics.FillRectangle(bar, 30, 216, 440 * Math.Min(progress, 100) / 100, 3);
            }
        }
    }

    private void Tick(object sender, EventArgs e) {
        if (!ready) return;
        // On any failure the timer stops before the modal message box opens, so later ticks cannot
        // raise more dialogs. The form then closes.
        try {
            if (game == null) {
                // With a 100 ms interval, the client starts on the first tick after 350 ms, which
                // is about the fourth tick.
                if (clock.ElapsedMilliseconds < 350) return;
                game = Process.Start(new ProcessStartInfo(Path.Combine(activeDir, "MivaroLauncher.exe")) { WorkingDirectory = activeDir, UseShellExecute = false });
                if (game == null) throw new InvalidOperationException("Nao foi possivel abrir o cliente.");
                return;
            }
            game.Refresh();
            // A zero exit code closes the splash and a nonzero one is reported as an error. If the
            // client is still running after 20 s, the splash closes anyway.
            if (game.HasExited) {
                if (game.ExitCode != 0) throw new InvalidOperationException("Falha na abertura do jogo. Codigo: " + game.ExitCode);
                Close();
            } else if (clock.ElapsedMilliseconds >= 20000) Close();
        } catch (Exception ex) { timer.Stop(); TopMost = false; MessageBox.Show(this, ex.Message, "Naruto Online Mivaro", MessageBoxButtons.OK, MessageBoxIcon.Error); Close(); }
    }

    protected override void Dispose(bool disposing) {
        if (disposing) {
            timer.Dispose();
            if (logo != null) logo.Dispose();
            if (game != null) game.Dispose();
        }
        base.Dispose(disposing);
    }

    [STAThread]
    public static void Main() {
        bool first;
        // The mutex is requested as initially owned, and first tells whether this call created it.
        // Only the creator runs the form and releases the mutex in finally.
        using (var mutex = new Mutex(true, @"Local\MivaroUpdaterProducao", out first)) {
            if (!first) { MessageBox.Show("O launcher ja esta aberto.", "Mivaro"); return; }
            try {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new Splash());
            } catch (Exception ex) {
                MessageBox.Show(ex.Message, "Mivaro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            } finally {
                mutex.ReleaseMutex();
            }
        }
    }
}
