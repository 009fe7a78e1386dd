/*
 * Tests UpdateSecurityPolicy.Validate and AppUpdater.BuildInstallerArguments without any network.
 * One valid accountsController manifest is accepted, then each field is broken in turn and the
 * exception message checked, and installer argument strings are compared exactly.
 */
using System;
using System.Collections.Generic;
using WelmeVo;
using Xunit;

namespace WelmeVo.Tests
{
    public class UpdatePolicyTests
    {
        /// <summary>
        /// The port is part of the approved endpoint: the same host without :8443 is rejected
        /// below.
        /// </summary>
        private const string PublicUrl = "https://relay.test:8443";

        /// <summary>
        /// A manifest that passes every check. The lowercase hash and the size given as a string
        /// are normalized by Validate, as the next test shows.
        /// </summary>
        private static Dictionary<string, object> Manifest()
        {
            return new Dictionary<string, object>
            {
                { "app", "accountsController" },
                { "version", "20260801000000" },
                { "sha256", new string('a', 64) },
                { "size", "1024" },
                { "downloadUrl", "/download/accounts-controller" }
            };
        }

        [Fact]
        public void ValidateAcceptsNewerManifestAndResolvesRelativeUrl()
        {
            // The expected app is passed here as "accounts-controller" and still matches the
            // manifest's "accountsController".
            ValidatedUpdatePackage package = UpdateSecurityPolicy.Validate(Manifest(), "accounts-controller", BuildInfo.Version, PublicUrl);

            Assert.Equal("20260801000000", package.Version);
            Assert.Equal(new Uri("https://relay.test:8443/download/accounts-controller"), package.DownloadUri);
            // The hash comes back upper-cased, 64 'a' characters becoming 64 'A'.
            Assert.Equal(new string('A', 64), package.Sha256);
            Assert.Equal(1024L, package.Size);
        }

        [Theory]
        [InlineData("app", "client", "application does not match")]
        [InlineData("app", "AccountsController", "application does not match")]
        [InlineData("version", "20260722112503", "valid newer version")]
        [InlineData("version", "2026080100000x", "valid newer version")]
        [InlineData("sha256", "abc", "SHA-256")]
        [InlineData("size", null, "installer size")]
        [InlineData("size", "536870913", "outside the allowed range")]
        [InlineData("size", "0", "outside the allowed range")]
        [InlineData("downloadUrl", "http://relay.test:8443/download/accounts-controller", "approved HTTPS endpoint")]
        [InlineData("downloadUrl", "https://other.test:8443/download/accounts-controller", "approved HTTPS endpoint")]
        [InlineData("downloadUrl", "https://relay.test/download/accounts-controller", "approved HTTPS endpoint")]
        [InlineData("downloadUrl", "/download/client", "approved HTTPS endpoint")]
        public void ValidateRejectsEachFaultyField(string key, string value, string expected)
        {
            Dictionary<string, object> manifest = Manifest();
            // A null value in a row means the field is removed from the manifest.
            if (value == null)
            {
                manifest.Remove(key);
            }
            else
            {
                // The manifest app compare is case-sensitive: "AccountsController" fails.
                manifest[key] = value;
            }

            InvalidOperationException error = Assert.Throws<InvalidOperationException>(() => UpdateSecurityPolicy.Validate(manifest, "accountsController", BuildInfo.Version, PublicUrl));
            Assert.Contains(expected, error.Message);
        }

        [Fact]
        public void ValidateRejectsUnknownAppAndMissingManifest()
        {
            // "server" is not an updatable application, and a null manifest is reported as
            // missing.
            Assert.Contains("Unknown update application", Assert.Throws<InvalidOperationException>(() => UpdateSecurityPolicy.Validate(Manifest(), "server", BuildInfo.Version, PublicUrl)).Message);
            Assert.Contains("missing", Assert.Throws<InvalidOperationException>(() => UpdateSecurityPolicy.Validate(null, "client", BuildInfo.Version, PublicUrl)).Message);
        }

        [Fact]
        public void InstallerArgumentsSkipHelperOnlyForTrustedClient()
        {
            // "Client" with a capital still gets the flag, so this comparison ignores case. A
            // false third argument drops the flag, the technician never gets it, and the negative
            // process id -5 becomes 0.
            Assert.Equal("--silent --launch --wait-for-pid 4312 --skip-sas-helper", AppUpdater.BuildInstallerArguments("Client", 4312, true));
            Assert.Equal("--silent --launch --wait-for-pid 4312", AppUpdater.BuildInstallerArguments("client", 4312, false));
            Assert.Equal("--silent --launch --wait-for-pid 0", AppUpdater.BuildInstallerArguments("technician", -5, true));
        }
    }
}
