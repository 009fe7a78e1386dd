/*
 * Probes the local machine for the Windows Media Foundation H.264 modules and reports the result
 * as a key/value announcement, with runtime use additionally gated by an environment variable.
 * Separately, it checks an update manifest dictionary against the running app's kind, version and
 * public URL, and returns a typed package only when every check passes. The manifest reader treats
 * missing and null entries alike as empty text.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace WelmeVo
{
    public static class VideoCodecCapabilities
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibrary(string lpFileName);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool FreeLibrary(IntPtr hModule);

        /// <summary>
        /// The value is read fresh on every access and compared after trimming and lower-casing, so
        /// " TRUE " counts as enabled. An unset or blank variable is false, and so is any other
        /// text such as "2".
        /// </summary>
        public static bool H264RuntimeEnabled
        {
            get
            {
                var value = Environment.GetEnvironmentVariable("ZALDENO_ENABLE_H264");
                if (String.IsNullOrWhiteSpace(value)) return false;
                value = value.Trim().ToLowerInvariant();
                return value == "1" || value == "true" || value == "yes" || value == "on" || value == "enabled";
            }
        }

        /// <summary>
        /// The three module probes run on every call. The status string cascades from most to least
        /// capable state, and "h264Active" is fixed at false whatever the probes find.
        /// </summary>
        public static Dictionary<string, object> ToAnnouncement()
        {
            var mfPlatAvailable = NativeLibraryAvailable("mfplat.dll");
            var mfH264EncoderAvailable = NativeLibraryAvailable("mfh264enc.dll");
            var mfH264DecoderAvailable = NativeLibraryAvailable("msmpeg2vdec.dll");
            var prerequisites = mfPlatAvailable && mfH264EncoderAvailable && mfH264DecoderAvailable;
            // Because of short-circuit evaluation, the bridge probe is only called when all three
            // modules loaded.
            var bridgeAvailable = prerequisites && H264MediaFoundationCodec.TransformBridgeAvailable();
            var bridgeEnabled = bridgeAvailable && H264RuntimeEnabled;
            return new Dictionary<string, object>
            {
                { "activeCodec", "jpeg_delta" },
                { "preferredCodec", "h264" },
                { "h264Candidate", prerequisites },
                { "h264Active", false },
                { "mediaFoundationAvailable", mfPlatAvailable },
                { "h264EncoderModuleAvailable", mfH264EncoderAvailable },
                { "h264DecoderModuleAvailable", mfH264DecoderAvailable },
                { "nv12ConversionSupported", true },
                { "annexBPacketizationSupported", true },
                { "keyFrameRecoverySupported", true },
                { "qualityControlsSupported", true },
                { "mediaFoundationTransformBridgeAvailable", bridgeAvailable },
                { "mediaFoundationTransformBridgeActive", bridgeEnabled },
                { "h264RuntimeEnabled", H264RuntimeEnabled },
                { "status", bridgeEnabled ? "h264-runtime-enabled" : (bridgeAvailable ? "h264-bridge-available-gated" : (prerequisites ? "h264-prerequisites-present-bridge-unavailable" : "h264-prerequisites-missing")) },
                { "reason", bridgeEnabled ? "Media Foundation H.264 bridge is enabled for testing; relay policy still keeps h264Active=false until real-session validation." : "H.264 capture conversion, packetization, keyframe recovery, quality controls, and Media Foundation bridge probing are present; runtime encode/decode remains gated behind JPEG delta/WebSocket fallback unless ZALDENO_ENABLE_H264=1 is set for testing." }
            };
        }

        /// <summary>
        /// Load then immediately free, so the probe keeps no module handle. A failed load yields
        /// IntPtr.Zero and reports unavailable.
        /// </summary>
        private static bool NativeLibraryAvailable(string name)
        {
            var module = LoadLibrary(name);
            if (module == IntPtr.Zero) return false;
            FreeLibrary(module);
            return true;
        }
    }


    public sealed class ValidatedUpdatePackage
    {
        public string Version { get; set; }
        public Uri DownloadUri { get; set; }
        public string Sha256 { get; set; }
        public long Size { get; set; }
    }

    public static class UpdateSecurityPolicy
    {
        /// <summary>
        /// 512 × 1024 × 1024 = 536,870,912 bytes, which is inclusive as the upper bound checked in
        /// Validate.
        /// </summary>
        public const long MaxInstallerBytes = 512L * 1024L * 1024L;

        /// <summary>
        /// Checks run in a fixed order: app, version, hash, size, URL. The first failure throws
        /// InvalidOperationException, so a returned package has passed all of them.
        /// </summary>
        public static ValidatedUpdatePackage Validate(
            Dictionary<string, object> manifest, string appKind, string currentVersion, string publicUrl)
        {
            if (manifest == null) throw new InvalidOperationException("Update manifest is missing.");
            var expectedApp = CanonicalAppKind(appKind);
            var app = TextValue(manifest, "app");
            if (!String.Equals(app, expectedApp, StringComparison.Ordinal))
                throw new InvalidOperationException("Update manifest application does not match this app.");
            var version = TextValue(manifest, "version");
            // Ordinal comparison orders correctly here only because IsVersion forces both strings
            // to exactly 14 digits. For example, "10000000000000" sorts after "09999999999999". An
            // equal version is rejected as not newer.
            if (!IsVersion(version) || !IsVersion(currentVersion) || String.CompareOrdinal(version, currentVersion) <= 0)
                throw new InvalidOperationException("Update manifest does not contain a valid newer version.");
            var sha = TextValue(manifest, "sha256");
            if (!IsSha256(sha)) throw new InvalidOperationException("Update manifest does not contain a valid SHA-256 hash.");
            long size;
            // A missing "size" key or an unconvertible value throws inside Convert or the indexer,
            // and is rethrown as the uniform manifest error.
            try { size = Convert.ToInt64(manifest["size"]); } catch { throw new InvalidOperationException("Update manifest does not contain a valid installer size."); }
            if (size <= 0 || size > MaxInstallerBytes) throw new InvalidOperationException("Update installer size is outside the allowed range.");
            // An invalid or relative publicUrl throws UriFormatException here, outside the
            // manifest error messages.
            var baseUri = new Uri(publicUrl, UriKind.Absolute);
            Uri downloadUri;
            var expectedPath = ExpectedDownloadPath(expectedApp);
            // A relative downloadUrl is resolved against publicUrl. The result must use HTTPS on
            // the same host and port and have exactly the expected path. AbsolutePath excludes the
            // query string, so a query does not affect the path match.
            if (!Uri.TryCreate(baseUri, TextValue(manifest, "downloadUrl"), out downloadUri) || !String.Equals(downloadUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
                || !String.Equals(downloadUri.Host, baseUri.Host, StringComparison.OrdinalIgnoreCase) || downloadUri.Port != baseUri.Port
                || !String.Equals(downloadUri.AbsolutePath, expectedPath, StringComparison.Ordinal))
                throw new InvalidOperationException("Update download URL is not an approved HTTPS endpoint.");
            // The hash is stored upper-case so later comparisons need not care about the
            // manifest's casing.
            return new ValidatedUpdatePackage { Version = version, DownloadUri = downloadUri, Sha256 = sha.ToUpperInvariant(), Size = size };
        }

        /// <summary>
        /// Exactly 14 ASCII digits. Other Unicode digit characters fail the '0'–'9' range test.
        /// </summary>
        public static bool IsVersion(string value)
        {
            if (String.IsNullOrEmpty(value) || value.Length != 14) return false;
            for (var i = 0; i < value.Length; i++)
            {
                if (value[i] < '0' || value[i] > '9') return false;
            }
            return true;
        }

        /// <summary>
        /// Accepts 64 hexadecimal characters in either case.
        /// </summary>
        public static bool IsSha256(string value)
        {
            if (String.IsNullOrEmpty(value) || value.Length != 64) return false;
            for (var i = 0; i < value.Length; i++)
            {
                var c = value[i];
                if ((c < '0' || c > '9') && (c < 'a' || c > 'f') && (c < 'A' || c > 'F')) return false;
            }
            return true;
        }

        /// <summary>
        /// Both spellings of the controller kind map to the single form that the manifest "app"
        /// value must match with case-sensitive comparison.
        /// </summary>
        private static string CanonicalAppKind(string appKind)
        {
            if (String.Equals(appKind, "accounts-controller", StringComparison.OrdinalIgnoreCase) || String.Equals(appKind, "accountsController", StringComparison.OrdinalIgnoreCase)) return "accountsController";
            if (String.Equals(appKind, "client", StringComparison.OrdinalIgnoreCase)) return "client";
            if (String.Equals(appKind, "technician", StringComparison.OrdinalIgnoreCase)) return "technician";
            throw new InvalidOperationException("Unknown update application.");
        }

        private static string ExpectedDownloadPath(string appKind)
        {
            if (appKind == "client") return "/download/client";
            if (appKind == "technician") return "/download/technician";
            // Only reached for "accountsController", since CanonicalAppKind yields no other value.
            return "/download/accounts-controller";
        }

        /// <summary>
        /// Missing and null entries become empty text, so the validation checks reject them instead
        /// of throwing.
        /// </summary>
        private static string TextValue(Dictionary<string, object> source, string key)
        {
            object raw;
            if (!source.TryGetValue(key, out raw) || raw == null) return "";
            return Convert.ToString(raw);
        }
    }

}
