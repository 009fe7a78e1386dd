/*
 * Checks a relay for newer builds of the app, downloads and verifies the installer, then starts it
 * and closes the running form. Checks come from a background loop, from CheckNow, or from a
 * manifest the caller already has through NotifyUpdateAvailable, and all of them lead into
 * ApplyManifest. ApplyManifest checks canUpdate before validation, again after the prompt, and
 * passes the manifest through UpdateSecurityPolicy.Validate before anything is downloaded. Status
 * text and the form close are posted to the UI thread with BeginInvoke. PromptedVersions is shared
 * across the process, so automatic prompts for a given app kind and version appear at most once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.IO.Pipes;

namespace WelmeVo
{
    public static class AppUpdater
    {
        // ZALDENO_PUBLIC_URL points the updater at another relay, such as a local test server.
        private static string PublicUrl
        {
            get
            {
                string value = Environment.GetEnvironmentVariable("ZALDENO_PUBLIC_URL");
                return string.IsNullOrWhiteSpace(value) ? "https://remote.example" : value.Trim();
            }
        }
        /// <summary>
        /// These constants make up the named-pipe exchange in CanPreserveClientHelper: one command
        /// line is sent, and the one-line reply is compared with the capability name, ignoring
        /// case.
        /// </summary>
        private const string ClientHelperPipeName = "WelmeVoSasHelper";
        private const string ClientHelperCapabilitiesCommand = "capabilities";
        private const string ClientHelperTrustedSignerCapability = "trusted_signer_v1";
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        /// <summary>
        /// PromptLock guards PromptedVersions because checks run on thread-pool tasks that can
        /// overlap, such as the periodic loop and a NotifyUpdateAvailable call.
        /// </summary>
        private static readonly object PromptLock = new object();
        private static readonly HashSet<string> PromptedVersions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Fire-and-forget: the loop checks owner.IsDisposed before each pass and stops only once
        /// the form is disposed. Automatic checks pass manual=false, so "latest version" and
        /// "session busy" messages stay silent, and prompt=true, so the user is asked before
        /// installing.
        /// </summary>
        public static void StartAutoUpdateLoop(
            string appKind,
            Form owner,
            Action<string> setStatus,
            Func<bool> canUpdate)
        {
            Task.Run(async () =>
            {
                await Task.Delay(TimeSpan.FromSeconds(7)).ConfigureAwait(false);
                while (!owner.IsDisposed)
                {
                    try
                    {
                        await CheckAndApply(appKind, owner, setStatus, canUpdate, false, null, true).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        Report(owner, setStatus, "Update check failed: " + ex.Message);
                    }
                    // The wait also follows a failed check, so a failing relay is retried every 30
                    // minutes rather than in a tight loop.
                    await Task.Delay(TimeSpan.FromMinutes(30)).ConfigureAwait(false);
                }
            });
        }

        /// <summary>
        /// User-started check: manual=true, so every outcome is reported. Prompting is off by
        /// default, which means a validated update installs without a dialog. Exceptions reach the
        /// awaiting caller instead of being turned into status text.
        /// </summary>
        public static Task CheckNow(
            string appKind,
            Form owner,
            Action<string> setStatus,
            Func<bool> canUpdate,
            Func<Task> beforeInstall = null,
            bool prompt = false)
        {
            return CheckAndApply(appKind, owner, setStatus, canUpdate, true, beforeInstall, prompt);
        }

        /// <summary>
        /// Skips the fetch and applies the given manifest on the thread pool. Any exception is
        /// reported as status text and not thrown to the caller.
        /// </summary>
        public static void NotifyUpdateAvailable(
            string appKind,
            Form owner,
            Action<string> setStatus,
            Func<bool> canUpdate,
            Dictionary<string, object> manifest,
            Func<Task> beforeInstall = null,
            bool prompt = true)
        {
            Task.Run(async () =>
            {
                try
                {
                    await ApplyManifest(
                        appKind,
                        owner,
                        setStatus,
                        canUpdate,
                        manifest,
                        false,
                        beforeInstall,
                        prompt).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    Report(owner, setStatus, "Update check failed: " + ex.Message);
                }
            });
        }

        /// <summary>
        /// canUpdate is checked before the network fetch, so a busy session costs no request. Only
        /// manual checks explain why nothing happened.
        /// </summary>
        private static async Task CheckAndApply(
            string appKind,
            Form owner,
            Action<string> setStatus,
            Func<bool> canUpdate,
            bool manual,
            Func<Task> beforeInstall,
            bool prompt)
        {
            if (owner.IsDisposed)
            {
                return;
            }
            if (!canUpdate())
            {
                if (manual)
                {
                    Report(owner, setStatus, "Finish the current support session before updating.");
                }
                return;
            }
            // FetchManifest makes blocking WebClient calls, so it runs on the thread pool.
            Dictionary<string, object> manifest = await Task.Run(() => FetchManifest(appKind)).ConfigureAwait(false);
            await ApplyManifest(appKind, owner, setStatus, canUpdate, manifest, manual, beforeInstall, prompt).ConfigureAwait(false);
        }

        private static async Task ApplyManifest(
            string appKind,
            Form owner,
            Action<string> setStatus,
            Func<bool> canUpdate,
            Dictionary<string, object> manifest,
            bool manual,
            Func<Task> beforeInstall,
            bool prompt)
        {
            if (owner.IsDisposed)
            {
                return;
            }
            // A null manifest, or a missing, null or false updateAvailable entry, counts as no
            // update.
            if (!BoolValue(manifest, "updateAvailable"))
            {
                if (manual)
                {
                    Report(owner, setStatus, "You are running the latest version.");
                }
                return;
            }
            // Unlike the same check in CheckAndApply, this message is shown for automatic checks
            // too, because an update is known to be waiting.
            if (!canUpdate())
            {
                Report(owner, setStatus, "Update available. Finish the current support session before updating.");
                return;
            }

            // Validation comes before any prompt or download. From here on, the version, URI, size
            // and hash come from the returned package and not from the raw manifest.
            ValidatedUpdatePackage package = UpdateSecurityPolicy.Validate(
                manifest,
                appKind,
                BuildInfo.Version,
                PublicUrl);
            string version = package.Version;
            // The version is marked before the dialog is shown. After the first automatic prompt
            // for a given kind and version, later automatic prompts for it return silently,
            // whatever the user answered. Manual checks and calls that do not prompt skip this
            // step.
            if (!manual && prompt && !MarkPrompted(appKind, version))
            {
                return;
            }
            Report(owner, setStatus, "Update " + version + " is available.");
            if (prompt && !ConfirmUpdate(owner, version))
            {
                Report(owner, setStatus, "Update postponed.");
                return;
            }
            // Checked again because the dialog can stay open while a support session starts.
            if (!canUpdate())
            {
                Report(owner, setStatus, "Update postponed until the current support session is finished.");
                return;
            }
            // The file name is fixed per kind and version, for example
            // WelmeVo-client-<version>-Setup.exe in the temp folder. FileMode.Create in
            // DownloadInstaller overwrites any leftover file with that name.
            string installerPath = Path.Combine(
                Path.GetTempPath(),
                "WelmeVo-" + appKind + "-" + version + "-Setup.exe");

            Report(owner, setStatus, "Downloading update " + version + "...");
            await Task.Run(() => DownloadInstaller(package.DownloadUri, installerPath, package.Size)).ConfigureAwait(false);
            // The hash is computed over the finished file on disk. The comparison ignores case, so
            // the uppercase hex from Sha256 matches the package hash in either case.
            string actual = await Task.Run(() => Sha256(installerPath)).ConfigureAwait(false);
            if (!string.Equals(actual, package.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Downloaded update failed integrity check.");
            }

            // beforeInstall runs only after the hash matches, so a failed download never triggers
            // it. An exception thrown from it stops the install.
            if (beforeInstall != null)
            {
                await beforeInstall().ConfigureAwait(false);
            }

            Report(owner, setStatus, "Installing update " + version + "...");
            // This id is passed through --wait-for-pid. CloseOwner then closes the form so this
            // process can exit.
            int currentPid = Process.GetCurrentProcess().Id;
            var start = new ProcessStartInfo(
                installerPath,
                BuildInstallerArguments(appKind, currentPid, CanPreserveClientHelper(appKind)));
            start.UseShellExecute = true;
            Process.Start(start);
            // The close is posted and not awaited, so this method returns right after the
            // installer starts.
            CloseOwner(owner);
        }

        /// <summary>
        /// For example, appKind "client", pid 4321 and the helper preserved give "--silent --launch
        /// --wait-for-pid 4321 --skip-sas-helper". For any other kind, or when the helper is not
        /// preserved, the last flag is left out. Negative ids are clamped to 0.
        /// </summary>
        public static string BuildInstallerArguments(
            string appKind,
            int processId,
            bool preserveClientHelper)
        {
            string arguments = "--silent --launch --wait-for-pid " + Math.Max(0, processId);
            if (string.Equals(
                appKind,
                "client",
                StringComparison.OrdinalIgnoreCase) &&
                preserveClientHelper)
            {
                arguments += " --skip-sas-helper";
            }
            return arguments;
        }

        /// <summary>
        /// Asks the running helper over a local named pipe whether it reports the expected
        /// capability. Returns false for non-client kinds, when no helper connects within one
        /// second, on any pipe error, or on any other reply.
        /// </summary>
        private static bool CanPreserveClientHelper(string appKind)
        {
            if (!string.Equals(
                appKind,
                "client",
                StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            try
            {
                using (
                    var pipe = new NamedPipeClientStream(
                        ".",
                        ClientHelperPipeName,
                        PipeDirection.InOut))
                {
                    pipe.Connect(1000);
                    using (var reader = new StreamReader(pipe))
                    using (var writer = new StreamWriter(pipe))
                    {
                        // AutoFlush sends the command before ReadLine blocks for the reply.
                        // Without it, the request could stay in the writer's buffer while both
                        // sides wait.
                        writer.AutoFlush = true;
                        writer.WriteLine(ClientHelperCapabilitiesCommand);
                        return string.Equals(
                            reader.ReadLine(),
                            ClientHelperTrustedSignerCapability,
                            StringComparison.OrdinalIgnoreCase);
                    }
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// For kind "client", this requests &lt;relay&gt;/api/updates/client?version=&lt;escaped
        /// BuildInfo.Version&gt; with no-cache set. Network errors and bad JSON propagate as
        /// exceptions. The SecurityProtocol assignment changes the setting for the whole process.
        /// </summary>
        private static Dictionary<string, object> FetchManifest(string appKind)
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            using (var client = new WebClient())
            {
                client.Headers[HttpRequestHeader.CacheControl] = "no-cache";
                string url = PublicUrl + "/api/updates/" + appKind + "?version=" + Uri.EscapeDataString(BuildInfo.Version);
                string json = client.DownloadString(url);
                return Json.Deserialize<Dictionary<string, object>>(json);
            }
        }

        /// <summary>
        /// Returns true the first time a kind:version key is seen and false after that. Nulls
        /// become empty strings, and the set ignores case, so "Client:1" and "client:1" count as
        /// the same key.
        /// </summary>
        private static bool MarkPrompted(string appKind, string version)
        {
            string key = (appKind ?? "") + ":" + (version ?? "");
            lock (PromptLock)
            {
                if (PromptedVersions.Contains(key))
                {
                    return false;
                }
                PromptedVersions.Add(key);
                return true;
            }
        }

        /// <summary>
        /// When called from a worker thread, this runs itself again on the UI thread and blocks
        /// until the user answers. A disposed form, or any exception such as the form closing
        /// during the invoke, counts as No.
        /// </summary>
        private static bool ConfirmUpdate(Form owner, string version)
        {
            if (owner.IsDisposed)
            {
                return false;
            }
            try
            {
                if (owner.InvokeRequired)
                {
                    return (bool)owner.Invoke(new Func<bool>(() => ConfirmUpdate(owner, version)));
                }
                DialogResult choice = MessageBox.Show(
                    owner,
                    "A new WelmeVo update is available." + Environment.NewLine +
                    "Version: " + version + Environment.NewLine + Environment.NewLine +
                    "Install it now?",
                    "WelmeVo Update",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Information);
                return choice == DialogResult.Yes;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Posts the status update without waiting, so worker threads never block on the UI. Any
        /// exception from BeginInvoke, such as a form with no handle, is ignored.
        /// </summary>
        private static void Report(Form owner, Action<string> setStatus, string message)
        {
            if (owner.IsDisposed)
            {
                return;
            }
            try
            {
                owner.BeginInvoke(new Action(() => setStatus(message)));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Uses the same posting pattern as Report, so Close runs on the UI thread after the
        /// installer has been started.
        /// </summary>
        private static void CloseOwner(Form owner)
        {
            if (owner.IsDisposed)
            {
                return;
            }
            try
            {
                owner.BeginInvoke(new Action(owner.Close));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Streams the installer to disk with three size checks. A declared Content-Length must
        /// equal expectedSize, the running total may never exceed expectedSize or
        /// MaxInstallerBytes, and the final total must equal expectedSize exactly.
        /// </summary>
        private static void DownloadInstaller(
            Uri downloadUri,
            string installerPath,
            long expectedSize)
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            var request = (HttpWebRequest)WebRequest.Create(downloadUri);
            request.Method = "GET";
            // Redirects are not followed, so a 3xx response fails the OK status check below
            // instead of loading from another location.
            request.AllowAutoRedirect = false;
            request.CachePolicy = new System.Net.Cache.RequestCachePolicy(
                System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
            request.Timeout = 30000;
            request.ReadWriteTimeout = 30000;
            using (var response = (HttpWebResponse)request.GetResponse())
            {
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    throw new InvalidOperationException("Update download returned an unexpected status.");
                }
                // ContentLength is -1 when the server omits it, so that case is left to the
                // streaming checks.
                if (response.ContentLength > 0 && response.ContentLength != expectedSize)
                {
                    throw new InvalidOperationException("Update download size does not match the manifest.");
                }
                using (Stream stream = response.GetResponseStream())
                using (var output = new FileStream(
                    installerPath,
                    FileMode.Create,
                    FileAccess.Write,
                    FileShare.None))
                {
                    byte[] buffer = new byte[65536];
                    long total = 0;
                    while (true)
                    {
                        int read = stream.Read(buffer, 0, buffer.Length);
                        if (read <= 0)
                        {
                            break;
                        }
                        total += read;
                        // The check runs before each write. For example, with expectedSize 1000
                        // and two reads of 600, the second read fails at a total of 1200, and only
                        // the first 600 bytes were written.
                        if (total > expectedSize || total > UpdateSecurityPolicy.MaxInstallerBytes)
                        {
                            throw new InvalidOperationException("Update download exceeded the approved size.");
                        }
                        output.Write(buffer, 0, read);
                    }
                    // Catches a response that ends cleanly but short of expectedSize.
                    if (total != expectedSize)
                    {
                        throw new InvalidOperationException("Update download was incomplete.");
                    }
                    // Flush(true) pushes the bytes to disk before the file is hashed and run.
                    output.Flush(true);
                }
            }
        }

        /// <summary>
        /// Returns 64 uppercase hex characters: BitConverter gives pairs like "AB-01-…" and the
        /// dashes are removed.
        /// </summary>
        private static string Sha256(string path)
        {
            using (var sha = SHA256.Create())
            using (var stream = File.OpenRead(path))
            {
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
            }
        }

        /// <summary>
        /// Missing or null keys read as false. Convert.ToBoolean also accepts "true"/"false"
        /// strings and numbers, and it throws on other text.
        /// </summary>
        private static bool BoolValue(Dictionary<string, object> source, string key)
        {
            if (source == null || !source.ContainsKey(key) || source[key] == null)
            {
                return false;
            }
            return Convert.ToBoolean(source[key]);
        }

        /// <summary>
        /// Missing or null keys read as an empty string; any other value goes through
        /// Convert.ToString.
        /// </summary>
        private static string TextValue(Dictionary<string, object> source, string key)
        {
            if (source == null || !source.ContainsKey(key) || source[key] == null)
            {
                return "";
            }
            return Convert.ToString(source[key]);
        }
    }
}
