using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using WelmeVo;
using Xunit;

namespace WelmeVo.Tests
{
    /// <summary>
    /// Runs against the stand-ins that stubs/start-stand-ins.sh starts; ZALDENO_PUBLIC_URL points at
    /// its update server, which offers a release newer than BuildInfo.Version.
    /// </summary>
    public class UpdateFlowTests
    {
        private static readonly string InstallerLog = Path.Combine(Path.GetTempPath(), "welmevo-installer.log");
        /// <summary>
        /// A concurrent queue lets the updater append statuses while the test thread scans them
        /// with Contains.
        /// </summary>
        private readonly ConcurrentQueue<string> statuses = new ConcurrentQueue<string>();

        /// <summary>
        /// Shows a form on its own UI thread, as the host app's main window.
        /// </summary>
        private static Form ShowForm()
        {
            // The result is set from Shown, so callers get the form only once its message loop is
            // running, which Invoke calls later depend on.
            TaskCompletionSource<Form> shown = new TaskCompletionSource<Form>();
            Thread thread = new Thread(() =>
            {
                Form form = new Form();
                form.Shown += (sender, args) => shown.SetResult(form);
                Application.Run(form);
            });
            // WinForms needs an STA thread. Making it a background thread keeps a form left open
            // from holding the test process alive.
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            Assert.True(shown.Task.Wait(15000), "The form was not shown.");
            return shown.Task.Result;
        }

        private static void WaitFor(Func<bool> condition, int seconds)
        {
            // Polls every 100 ms and fails with "Timed out." once the deadline passes while the
            // condition is still false.
            DateTime until = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < until, "Timed out.");
                Thread.Sleep(100);
            }
        }

        private static string InstallerCommandLine()
        {
            WaitFor(() => File.Exists(InstallerLog) && File.ReadAllText(InstallerLog).EndsWith("\n"), 30);
            return File.ReadAllText(InstallerLog).Trim();
        }

        [Fact]
        public async Task CheckNowInstallsNewerReleaseForTrustedClient()
        {
            // Deleting the log first keeps output from an earlier test from being read as this
            // run's installer.
            File.Delete(InstallerLog);
            bool installerStartedBeforeHook = true;
            Form form = ShowForm();

            // The hook records whether the log already existed when it ran; the assertion below
            // requires it to run before the installer starts.
            await AppUpdater.CheckNow("client", form, statuses.Enqueue, () => true, () =>
            {
                installerStartedBeforeHook = File.Exists(InstallerLog);
                return Task.FromResult(0);
            });

            // For the client the installer gets the helper-skipping flag; the technician run in
            // the auto-update test does not.
            Assert.Equal("--silent --launch --wait-for-pid " + Process.GetCurrentProcess().Id + " --skip-sas-helper", InstallerCommandLine());
            Assert.False(installerStartedBeforeHook);
            // Disposal of the host form is the sign that the updater handed over to the installer.
            WaitFor(() => form.IsDisposed, 10);
            Assert.Contains("Installing update 20270101000000...", statuses);
        }

        [Fact]
        public async Task CheckNowReportsLatestVersionAndActiveSession()
        {
            Form form = ShowForm();
            // Passing false for the last delegate leads to the active-session message awaited on
            // the next line, with no install.
            await AppUpdater.CheckNow("technician", form, statuses.Enqueue, () => false);
            WaitFor(() => statuses.Contains("Finish the current support session before updating."), 10);

            // A second update server whose release is the running version.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // Walks five levels up from the test output folder to the stubs directory holding
            // update-server.py.
            string stubs = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "..", "stubs");
            string before = Environment.GetEnvironmentVariable("ZALDENO_PUBLIC_URL");
            // This server offers BuildInfo.Version itself, so the check should find nothing newer.
            using (Process server = Process.Start(new ProcessStartInfo("python3", "update-server.py " + port + " " + BuildInfo.Version + " run/installer.exe") { WorkingDirectory = stubs, UseShellExecute = false }))
            {
                try
                {
                    // Retry TCP connects until the Python server is listening, for up to 15
                    // seconds.
                    WaitFor(() => { try { using (new TcpClient("localhost", port)) { return true; } } catch (SocketException) { return false; } }, 15);
                    Environment.SetEnvironmentVariable("ZALDENO_PUBLIC_URL", "https://localhost:" + port);
                    await AppUpdater.CheckNow("accountsController", form, statuses.Enqueue, () => true);
                    WaitFor(() => statuses.Contains("You are running the latest version."), 10);
                }
                finally
                {
                    Environment.SetEnvironmentVariable("ZALDENO_PUBLIC_URL", before);
                    server.Kill();
                }
            }
            // No install happened, so the form must still be alive; it is closed on its own UI
            // thread through Invoke.
            Assert.False(form.IsDisposed);
            form.Invoke(new Action(form.Close));
        }

        [Fact]
        public void PushedManifestWithWrongHashStartsNothing()
        {
            File.Delete(InstallerLog);
            string manifestJson;
            using (WebClient client = new WebClient())
            {
                manifestJson = client.DownloadString(Environment.GetEnvironmentVariable("ZALDENO_PUBLIC_URL") + "/api/updates/client?version=" + BuildInfo.Version);
            }
            Dictionary<string, object> manifest = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(manifestJson);
            manifest["sha256"] = new string('0', 64);
            Form form = ShowForm();

            // Hands the manifest over directly, as a pushed notice, instead of letting the updater
            // fetch it.
            AppUpdater.NotifyUpdateAvailable("client", form, statuses.Enqueue, () => true, manifest, null, false);

            // The long timeout leaves room for the download to finish before the hash comparison
            // fails.
            WaitFor(() => statuses.Contains("Update check failed: Downloaded update failed integrity check."), 30);
            Assert.False(File.Exists(InstallerLog));
            Assert.False(form.IsDisposed);
            form.Invoke(new Action(form.Close));
        }

        [Fact]
        public void AutoUpdateLoopInstallsTechnicianWithoutHelperFlag()
        {
            File.Delete(InstallerLog);
            Form form = ShowForm();

            AppUpdater.StartAutoUpdateLoop("technician", form, statuses.Enqueue, () => true);

            // The timed check asks before it installs; the test answers Yes.
            Form dialog = null;
            // OpenForms is read through Invoke on the form's UI thread, and polled until the
            // dialog titled "WelmeVo Update" appears.
            WaitFor(() => (dialog = (Form)form.Invoke(new Func<Form>(() => Application.OpenForms.Cast<Form>().FirstOrDefault(open => open.Text == "WelmeVo Update")))) != null, 30);
            Assert.False(File.Exists(InstallerLog));
            // Clicking Yes is done on the dialog's own thread. No installer may have run before
            // this click, as checked just above.
            dialog.Invoke(new Action(() => dialog.Controls.OfType<Button>().First(button => button.Text.Contains("Yes")).PerformClick()));
            Assert.Equal("--silent --launch --wait-for-pid " + Process.GetCurrentProcess().Id, InstallerCommandLine());
            WaitFor(() => form.IsDisposed, 10);
        }
    }
}
