/*
 * Launches the client found beside the starter, then polls it, returning 2 if it exits, 0 once it
 * shows a window or the wait ends, and 1 when launch fails.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;

internal static class GameLauncher
{
    [STAThread]
    private static int Main()
    {
        try
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "otclient.exe");
            ProcessStartInfo startInfo = new ProcessStartInfo(exe);
            startInfo.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
            startInfo.UseShellExecute = false;

            using (Process game = Process.Start(startInfo))
            {
                if (game == null)
                {
                    return 1;
                }

                Stopwatch timer = Stopwatch.StartNew();
                while (timer.ElapsedMilliseconds < 12000)
                {
                    // Refresh discards cached process data so HasExited and MainWindowHandle
                    // reflect the current state on each pass.
                    game.Refresh();
                    if (game.HasExited)
                    {
                        return 2;
                    }

                    if (game.MainWindowHandle != IntPtr.Zero)
                    {
                        return 0;
                    }

                    Thread.Sleep(100);
                }

                // Reaching the time limit with the client still running also yields 0.
                return 0;
            }
        }
        catch (Exception ex)
        {
            // Any exception, such as a missing executable, is shown to the user before returning
            // 1.
            MessageBox.Show(ex.Message, "Senkai", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }
}
