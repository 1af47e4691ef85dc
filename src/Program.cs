/*
 * Chooses a run mode from the command-line arguments: render the main form to a PNG, run a
 * headless update that logs to a file, finish a self-replacement, or open the normal window under
 * a named mutex. Self-replacement spans two processes. The running copy starts its downloaded
 * ".new" copy, passing its own process id and path, and then exits. The new copy waits for it,
 * overwrites the old executable, and starts it again without arguments, so the restarted copy
 * opens the window.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace Pelveno
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            // TLS 1.2 manual (pe Win 7 implicit e vechi), cu cereri paralele
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            // Raises the per-host connection limit so that parallel downloads are not held back by
            // the framework default.
            System.Net.ServicePointManager.DefaultConnectionLimit = 4;

            // "--screenshot out.png [path.gif]": randeaza forma intr-un png (pentru verificare)
            if (args.Length == 2 || args.Length == 3)
            {
                // Any other two- or three-argument call falls through to the later checks. This
                // mode returns before the mutex is taken, so it also works while a window is
                // already open.
                if (args[0] == "--screenshot")
                {
                    // The form is built but never shown. DrawToBitmap renders it at its own Width
                    // and Height, and the optional third argument goes to Preview before the
                    // capture.
                    using (var f = new MainForm())
                    using (var bmp = new System.Drawing.Bitmap(f.Width, f.Height))
                    {
                        if (args.Length == 3) f.Preview(args[2]);
                        f.DrawToBitmap(bmp, new System.Drawing.Rectangle(0, 0, f.Width, f.Height));
                        bmp.Save(args[1], System.Drawing.Imaging.ImageFormat.Png);
                    }
                    return 0;
                }
            }

            // "--cli log.txt": actualizare fara interfata, log in fisier (pentru diagnostic)
            if (args.Length == 2 && args[0] == "--cli") return RunCli(args[1]);

            // "--self-update <pid> <tinta>": momentul actualizarii propriului executabil
            if (args.Length == 3 && args[0] == "--self-update")
                return FinishSelfUpdate(int.Parse(args[1]), args[2]);

            // Only the window path takes the named mutex; the screenshot, --cli and --self-update
            // modes return before it. firstInstance is false when another process already owns the
            // mutex, and the using block keeps it owned until Application.Run returns.
            using (new System.Threading.Mutex(true, "RalmeTo.SingleInstance", out bool firstInstance))
            {
                if (!firstInstance) return 0; // patcher-ul se actualizeaza singur, nu il deschidem de doua ori

                // Removes a ".new" copy left behind by a finished self-update. FinishSelfUpdate
                // starts this process while that file may still be running, which is why the
                // deletion is retried.
                CleanSelfUpdate();
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new MainForm());
            }
            return 0;
        }

        /// <summary>
        /// Returns 0 after a full game update, 1 on any exception (written in full to the log), and
        /// 2 when a newer patcher was downloaded and started instead. The log file is overwritten
        /// on each run, and AutoFlush keeps the lines written even if the process dies.
        /// </summary>
        private static int RunCli(string logFile)
        {
            string dir = Path.GetDirectoryName(Application.ExecutablePath);
            using (var log = new StreamWriter(logFile, false) { AutoFlush = true })
            {
                string lastLine = "";
                // Writes a line only when no file size is known or the current file has finished
                // (FileDone reaches FileTotal), and only if status plus file name differ from the
                // last line. Totals are shown in MiB: AllDone 5242880 and AllTotal 10485760 print
                // as 5.0 and 10.0, using the current culture's decimal separator.
                var progress = new Action<UpdaterProgress>(p =>
                {
                    string line = p.Status + " " + p.CurrentFile;
                    if (p.FileTotal > 0 && p.FileDone < p.FileTotal) return; // cel mult la fisierul terminat
                    if (line != lastLine)
                    {
                        log.WriteLine(DateTime.Now.ToString("HH:mm:ss") + " " + line +
                                      (p.AllTotal > 0 ? string.Format(" [{0:N1}/{1:N1} MB]", p.AllDone / 1048576.0, p.AllTotal / 1048576.0) : ""));
                        lastLine = line;
                    }
                });
                try
                {
                    var up = new Updater(dir, progress, System.Threading.CancellationToken.None);
                    var manifest = up.LoadManifest();
                    log.WriteLine("manifest " + manifest.version + ", files " + manifest.files.Count);
                    // When the patcher itself must be replaced, the game update is skipped here.
                    // The new copy restarts the patcher without arguments, so it opens the window
                    // instead of continuing in CLI mode.
                    if (up.UpdateSelf(manifest, Application.ExecutablePath))
                    {
                        log.WriteLine("SELF-UPDATE downloaded, restarting");
                        StartNewPatcher();
                        return 2;
                    }
                    var sw = Stopwatch.StartNew();
                    up.UpdateGame(manifest);
                    log.WriteLine("DONE in " + (int)sw.Elapsed.TotalSeconds + " s");
                    return 0;
                }
                catch (Exception e)
                {
                    log.WriteLine("ERROR " + e);
                    return 1;
                }
            }
        }

        /// <summary>Porneste copia ".new" descarcata de Updater.UpdateSelf; the caller then exits.</summary>
        internal static void StartNewPatcher()
        {
            // The path is quoted so that a folder containing spaces stays one argument. The
            // process id lets the new copy wait for this process to exit before overwriting its
            // file.
            string newExe = Application.ExecutablePath + ".new";
            Process.Start(new ProcessStartInfo(newExe,
                "--self-update " + Process.GetCurrentProcess().Id + " \"" + Application.ExecutablePath + "\"")
            { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(Application.ExecutablePath) });
        }

        /// <summary>Copia noua peste executabilul tinta dupa ce procesul vechi termina si porneste.</summary>
        private static int FinishSelfUpdate(int pid, string target)
        {
            try
            {
                // Waits at most 15 s. An ArgumentException means the old process has already
                // exited, so there is nothing to wait for.
                try { Process.GetProcessById(pid).WaitForExit(15000); } catch (ArgumentException) { }
                // The running executable here is the ".new" copy, so it is copied over the target.
                string source = Application.ExecutablePath;
                // The exception filter allows 21 attempts with 500 ms pauses, about 10 s, while
                // the target is still locked. The 21st IOException, or any non-IO error, reaches
                // the outer catch and shows a message box.
                for (int i = 0; ; i++)
                {
                    try
                    {
                        File.Copy(source, target, true);
                        break;
                    }
                    catch (IOException) when (i < 20) { System.Threading.Thread.Sleep(500); }
                }
                // Started without arguments, the target takes the window path. Its CleanSelfUpdate
                // then deletes this ".new" file once this process has exited.
                Process.Start(new ProcessStartInfo(target) { WorkingDirectory = Path.GetDirectoryName(target), UseShellExecute = false });
                return 0;
            }
            catch (Exception e)
            {
                MessageBox.Show(Texts.Get("error_other") + e.Message, "Pelveno", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
        }

        private static void CleanSelfUpdate()
        {
            // Makes up to ten delete attempts, pausing 300 ms after each failure and stopping as
            // soon as the file is gone. If the file stays locked, it is left for the next start.
            string leftover = Application.ExecutablePath + ".new";
            for (int i = 0; i < 10 && File.Exists(leftover); i++)
            {
                try { File.Delete(leftover); } catch { System.Threading.Thread.Sleep(300); }
            }
        }
    }
}
