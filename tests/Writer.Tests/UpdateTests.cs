/*
 * Tests the update check, the installer download and the add-on download against a local HTTP
 * server script, and tests the rules that decide which download addresses are trusted. A class
 * fixture runs a preparation script once to fill a temporary folder with version 3.5 update files,
 * and every test in the class shares that folder. Each test copies the files into its own site
 * folder, starts the server on it and saves the server's address as the update folder. The test
 * then drives menus and dialogs and checks the reported messages, the downloaded bytes or the
 * installer's recorded arguments. The server is killed in finally blocks so a failed assertion
 * does not leave it running.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using WriterApp;
using Xunit;

namespace Writer.Tests
{
    /// <summary>The update folder's files, version 3.5, made once by stubs/update-server/prepare.</summary>
    public sealed class UpdateFiles : IDisposable
    {
        /// <summary>
        /// A GUID in the folder name keeps concurrent fixture instances from sharing or deleting
        /// each other's files; Stubs is assigned in the constructor once the script folder is
        /// found.
        /// </summary>
        internal readonly string Stubs, Folder = Path.Combine(Path.GetTempPath(), "writepad-updates-" + Guid.NewGuid().ToString("N"));

        public UpdateFiles()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs", "update-server"))) dir = Path.GetDirectoryName(dir);
            Stubs = Path.Combine(dir, "stubs", "update-server");
            // Passes the target folder and the version 3.5 as arguments, each quoted so paths with
            // spaces reach the script whole.
            Process prepare = Process.Start(new ProcessStartInfo("bash", "\"" + Path.Combine(Stubs, "prepare") + "\" \"" + Folder + "\" 3.5") { UseShellExecute = false });
            prepare.WaitForExit();
            // A nonzero exit fails fixture construction, and with it every test in the class.
            Assert.Equal(0, prepare.ExitCode);
        }

        /// <summary>
        /// Recursive delete removes the whole prepared folder with everything the script wrote.
        /// </summary>
        public void Dispose() { Directory.Delete(Folder, true); }
    }

    /// <summary>
    /// One UpdateFiles is created for the class and shared by all its tests, so tests copy its
    /// files rather than change them.
    /// </summary>
    public class UpdateTests : IClassFixture<UpdateFiles>
    {
        private readonly UpdateFiles files;

        public UpdateTests(UpdateFiles files) { this.files = files; }

        /// <summary>
        /// Opens a window and lets its own start-up check end against the closed loopback port that
        /// Ui.Run sets; then starts the stand-in server on a free loopback port over a site folder
        /// holding the update files and points the settings at it.
        /// </summary>
        private WriterForm WindowWithServer(string folder, out Process server)
        {
            WriterForm form = Ui.Window();
            // With a condition that is never true, the call lasts its full 1500 ms timeout, giving
            // the window's start-up check time to start.
            Ui.Until(() => false, 1500);
            // Then waits until the update worker is absent or idle, so the start-up check cannot
            // answer for, or race with, the check the test runs against the new address.
            Ui.Until(() => { var worker = Ui.Field<BackgroundWorker>(form, "updateWorker"); return worker == null || !worker.IsBusy; });
            string site = Path.Combine(folder, "site");
            Directory.CreateDirectory(site);
            // Copies rather than serving the shared folder, because a test may delete its site
            // folder.
            foreach (string file in Directory.GetFiles(files.Folder)) File.Copy(file, Path.Combine(site, Path.GetFileName(file)));
            // Standard output is redirected because the server's first output line is the port it
            // bound.
            server = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(files.Stubs, "server.py") + "\" \"" + site + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
            AppSettings settings = AppSettings.Load();
            // ReadLine blocks until the server prints its port; the trailing "/" lets file names
            // be appended directly.
            settings.updateDirectory = "http://127.0.0.1:" + server.StandardOutput.ReadLine().Trim() + "/";
            // Saved before returning so the next check reads this address.
            settings.Save();
            return form;
        }

        /// <summary>Clicks Help > Check for updates and returns the first dialog's message; answer closes it.</summary>
        private static string CheckForUpdates(WriterForm form, Func<Form, IButtonControl> answer)
        {
            string message = null;
            // The callback records the first dialog's accessible description, then closes it with
            // whichever button answer picks.
            Ui.Click(form, dialog => { message = dialog.AccessibleDescription; answer(dialog).PerformClick(); }, "Help", "Check for updates");
            // The message is set only inside the dialog callback, so this waits up to 60 s for
            // that dialog.
            Assert.True(Ui.Until(() => message != null, 60000), "The check reported nothing.");
            return message;
        }

        private static void Stop(Process server)
        {
            // Null when WindowWithServer failed before starting the server; already exited when a
            // test stopped it itself and finally calls Stop again.
            if (server == null || server.HasExited) return;
            server.Kill();
            // Waiting for exit makes sure the process is gone before the next test starts its own
            // server.
            server.WaitForExit();
        }

        [Fact]
        public void CheckForUpdatesOffersTheVersionInTheListing()
        {
            Ui.Run(folder =>
            {
                Process server = null;
                try
                {
                    WriterForm form = WindowWithServer(folder, out server);
                    // Cancel declines the offer, leaving only the message to check.
                    string message = CheckForUpdates(form, dialog => dialog.CancelButton);
                    Assert.StartsWith("Writepad 3.5 is available.", message);
                    // The rebuilt Help menu still names the version, in the new language.
                    Ui.Click(form, null, "Help", "Language", "Srpski");
                    // After the language switch, the item must still carry "3.5", so the menu
                    // rebuild keeps the version found by the check.
                    Assert.True(Ui.Menu(form, "Pomoć", "Preuzmi i instaliraj ažuriranje 3.5").Available);
                }
                finally { Stop(server); }
            });
        }

        [Fact]
        public void DownloadAvailableUpdateStartsTheVerifiedInstallerWithAutoUpdate()
        {
            // Kept so the finally block can restore it; a null value removes the variable again.
            string data = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            Ui.Run(folder =>
            {
                // The downloaded installer goes to the local application data folder.
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(folder, "data"));
                Process server = null;
                try
                {
                    WriterForm form = WindowWithServer(folder, out server);
                    CheckForUpdates(form, dialog => dialog.CancelButton);
                    // The versioned download item exists only after the check above found 3.5; the
                    // accept button confirms the download.
                    Ui.Click(form, dialog => dialog.AcceptButton.PerformClick(), "Help", "Download and install update 3.5");
                    // A non-empty args file beside the downloaded installer is what the test takes
                    // as proof the installer was started.
                    string arguments = Path.Combine(folder, "data", "Writepad", "Updates", "writepad_setup_3.5.exe.args");
                    Assert.True(Ui.Until(() => File.Exists(arguments) && new FileInfo(arguments).Length > 0, 60000), "The installer was not started.");
                    // The arguments must begin with the flag and this process's id, followed by
                    // further arguments that are not checked.
                    Assert.StartsWith("--auto-update " + Process.GetCurrentProcess().Id + " ", File.ReadAllText(arguments));
                    // The window must have closed itself once it handed off to the installer.
                    Assert.True(form.IsDisposed, "The window stayed open for the installer.");
                }
                finally
                {
                    Stop(server);
                    Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
                }
            });
        }

        [Fact]
        public void InstallTheNvdaAddonDownloadsItAndHandsItToTheSystemEachTime()
        {
            Ui.Run(folder =>
            {
                Process server = null;
                try
                {
                    WriterForm form = WindowWithServer(folder, out server);
                    // The add-on is expected in a fixed folder under the temporary path, with the
                    // version in its file name.
                    string addon = Path.Combine(Path.GetTempPath(), "Writepad", "writepad-3.5.nvda-addon");
                    // A second try must run again rather than find the first still "downloading".
                    for (int attempt = 0; attempt < 2; attempt++)
                    {
                        // Deleting before each pass means the byte comparison proves a fresh
                        // download both times; File.Delete does not fail on a missing file.
                        File.Delete(addon);
                        string message = null;
                        Ui.Click(form, dialog => { message = dialog.AccessibleDescription; dialog.Close(); }, "File", "Accessibility", "Install the NVDA add-on");
                        Assert.True(Ui.Until(() => message != null, 60000), "Nothing was reported.");
                        // No NVDA here: the system cannot open the add-on it was handed.
                        Assert.StartsWith("The add-on cannot be opened. Check that NVDA is installed.", message);
                        // The download must match the fixture's add-on byte for byte.
                        Assert.Equal(File.ReadAllBytes(Path.Combine(files.Folder, "writepad-3.5.nvda-addon")), File.ReadAllBytes(addon));
                    }
                    File.Delete(addon);
                }
                finally { Stop(server); }
            });
        }

        [Fact]
        public void CheckForUpdatesReportsAnUnavailableSource()
        {
            Ui.Run(folder =>
            {
                Process server = null;
                try
                {
                    WriterForm form = WindowWithServer(folder, out server);
                    // Removing the site while the server still runs gives a reachable server with
                    // missing files, which is a different report from no server at all.
                    Directory.Delete(Path.Combine(folder, "site"), true);
                    // These reports are closed with the accept button.
                    string message = CheckForUpdates(form, dialog => dialog.AcceptButton);
                    Assert.StartsWith("The update folder is unavailable", message);
                    Stop(server);
                    // With the server stopped, the same check now fails to connect.
                    message = CheckForUpdates(form, dialog => dialog.AcceptButton);
                    Assert.StartsWith("Updates could not be checked.", message);
                }
                finally { Stop(server); }
            });
        }

        [Fact]
        public void TrustChecksFollowTheConfiguredUpdateFolder()
        {
            Ui.Run(folder =>
            {
                AppSettings settings = AppSettings.Load();
                // Only the saved address matters here; no server is started because trust is
                // decided from the URL alone.
                settings.updateDirectory = "http://127.0.0.1:8123/updates/";
                settings.Save();
                Uri uri;
                Assert.True(UpdatePackage.TryGetTrustedUri("http://127.0.0.1:8123/updates/writepad_setup_3.5.exe", out uri));
                Assert.True(NvdaAddonDownload.IsTrusted("http://127.0.0.1:8123/updates/writepad-3.5.nvda-addon"));
                // Each candidate differs from the configured folder in exactly one part (port,
                // scheme, host, path), and the last is the built-in default folder, which must
                // lose trust once the setting points elsewhere.
                foreach (string other in new[] { "http://127.0.0.1:8124/updates/", "https://127.0.0.1:8123/updates/", "http://127.0.0.2:8123/updates/", "http://127.0.0.1:8123/other/", UpdateChecker.UpdateDirectory })
                {
                    // Passing other as the assertion message names the candidate that was wrongly
                    // trusted.
                    Assert.False(UpdatePackage.TryGetTrustedUri(other + "writepad_setup_3.5.exe", out uri), other);
                    Assert.False(NvdaAddonDownload.IsTrusted(other + "writepad-3.5.nvda-addon"), other);
                }
            });
        }
    }
}
