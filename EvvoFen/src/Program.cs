/*
 * Runs the launcher in one of three roles picked from the arguments. With --preview it opens a
 * preview window on the exe folder with default settings. Without --worker it copies itself into
 * the client folder and into a worker copy named by its own hash, starts that worker and exits.
 * With --worker it opens the real window, at most once per client folder. Any exception ends in
 * one error box.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace EvvoFen {
internal static class Program {
    [STAThread]
    private static void Main(string[] args) {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        try {
            string bundle = Assembly.GetExecutingAssembly().Location;
            // Because args[0] is then --wait-for, the run goes on in the visible-launcher role
            // after waiting up to 30 seconds.
            if (args.Length >= 2 && args[0] == "--wait-for") {
                int pid;
                if (!int.TryParse(args[1], out pid) || pid <= 0) {
                    throw new Exception("Invalid update handoff.");
                }
                // GetProcessById throws ArgumentException when no process has that id, which is
                // treated as the old launcher having exited.
                try {
                    using (Process old = Process.GetProcessById(pid)) {
                        if (!old.WaitForExit(30000)) {
                            throw new Exception("The previous launcher is still closing. Open EvvoFen again.");
                        }
                    }
                } catch (ArgumentException) {
                    // The previous launcher has already exited.
                }
            }
            if (args.Length == 1 && args[0] == "--preview") {
                Application.Run(new LauncherWindow(AppDomain.CurrentDomain.BaseDirectory, new Settings(), true, false));
                return;
            }
            string root;
            if (args.Length >= 2 && args[0] == "--worker") {
                root = Path.GetFullPath(args[1]);
            } else {
                // The exe folder stays the root only if it holds the AIR manifest or a launcher
                // folder. Otherwise the EvvoFen-client subfolder is used.
                root = AppDomain.CurrentDomain.BaseDirectory;
                // Previous flat installs have AIR files at their root.
                if (!File.Exists(Path.Combine(root, "META-INF", "AIR", "application.xml"))
                    && !Directory.Exists(Path.Combine(root, "launcher"))) {
                    root = Path.Combine(root, "EvvoFen-client");
                }
                Directory.CreateDirectory(root);
                string visible = Path.Combine(root, "EvvoFen.exe");
                // Paths are compared ignoring case, so running from the visible copy itself skips
                // the copy.
                if (!Path.GetFullPath(visible).Equals(bundle, StringComparison.OrdinalIgnoreCase)) {
                    Paths.CopyAtomic(bundle, visible);
                }
                // The worker file name is the hash of the current exe's content. A different
                // build gets its own worker copy, and an existing copy is reused.
                string worker = Paths.Under(root, ".evvofen-update/workers/" + Paths.Hash(bundle) + ".exe");
                Directory.CreateDirectory(Path.GetDirectoryName(worker));
                if (!File.Exists(worker)) {
                    File.Copy(bundle, worker);
                }
                // The --play flag is forwarded wherever it appears in args.
                ProcessStartInfo start = new ProcessStartInfo(worker, "--worker " + Paths.Quote(root)
                    + (Array.IndexOf(args, "--play") >= 0 ? " --play" : ""));
                start.WorkingDirectory = root;
                start.UseShellExecute = false;
                Process.Start(start);
                return;
            }
            // On Windows an existing client folder uses a case-insensitive path,
            // so lower-case it before deriving a permanent mutex name.
            bool createdNew;
            // The mutex is requested as owned and is disposed only after Application.Run returns.
            // It is held while the window is open.
            using (Mutex once = new Mutex(true,
                    "Local\\EvvoFen-" + Paths.TextHash(root.ToLowerInvariant()), out createdNew)) {
                if (!createdNew) {
                    MessageBox.Show("EvvoFen is already open. Look for its icon in the notification area.",
                        "EvvoFen");
                    return;
                }
                Settings settings = Settings.Load(root);
                Application.Run(new LauncherWindow(root, settings, false, Array.IndexOf(args, "--play") >= 0));
            }
        } catch (Exception exception) {
            MessageBox.Show(exception.Message, "EvvoFen", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
}
