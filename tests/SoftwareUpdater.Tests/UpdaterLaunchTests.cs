/*
 * Runs the built SoftwareUpdater.dll as a child process with one base64 argument and checks its
 * exit code and standard error for each refusal. The argument is a flag byte, 1 for gzip and 0 for
 * raw, followed by the parameter list written with BinaryWriter: a count, then each string with
 * its length prefix. The constructor writes a launcher file into the output folder before each
 * test, so the missing-launcher error appears only when another name is given.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace SoftwareUpdater.Tests
{
    // Runs the built SoftwareUpdater as the application does: one packed argument.
    public class UpdaterLaunchTests
    {
        static readonly string Here = AppContext.BaseDirectory;
        const string Launcher = "Kjs.AppLife.Update.Engine.UI.exe";

        static string Pack(bool gzip, params string[] values)
        {
            var raw = new MemoryStream();
            using (var w = new BinaryWriter(raw, System.Text.Encoding.UTF8, true))
            {
                w.Write(values.Length);
                foreach (var v in values) w.Write(v);
            }
            var packed = new MemoryStream();
            packed.WriteByte(gzip ? (byte)1 : (byte)0);
            if (gzip)
                using (var z = new GZipStream(packed, CompressionMode.Compress, true)) z.Write(raw.ToArray());
            else
                packed.Write(raw.ToArray());
            return Convert.ToBase64String(packed.ToArray());
        }

        /// <summary>
        /// Nine values in this order; the malformed cases cut the list short or blank one of them.
        /// </summary>
        static string[] Arguments(string launcher, string package) => new[]
        {
            launcher, Path.GetTempPath(), package, Convert.ToBase64String(new byte[128]),
            "-restart", "AlreLix.exe", "prefix", "suffix", "42"
        };

        static (int code, string error) Run(string packed)
        {
            var psi = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
            {
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                UseShellExecute = false
            };
            psi.ArgumentList.Add(Path.Combine(Here, "SoftwareUpdater.dll"));
            psi.ArgumentList.Add(packed);
            using var p = Process.Start(psi);
            // Standard output is drained and discarded; only the exit code and standard error are
            // compared.
            p.StandardOutput.ReadToEnd();
            string error = p.StandardError.ReadToEnd();
            p.WaitForExit();
            return (p.ExitCode, error);
        }

        static string Package()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".aup");
            // 4096 bytes counting 0 to 255 over and over, under a new name on each call.
            File.WriteAllBytes(path, Enumerable.Range(0, 4096).Select(i => (byte)i).ToArray());
            return path;
        }

        public UpdaterLaunchTests() => File.WriteAllText(Path.Combine(Here, Launcher), "engine");

        [Fact]
        public void PackageSignedByAnotherKeyIsRefused()
        {
            // The signature value passed does not validate this package, so the updater stops with
            // a validation error.
            var (code, error) = Run(Pack(false, Arguments(Launcher, Package())));
            Assert.NotEqual(0, code);
            Assert.Contains("Update package validation failed.", error);
        }

        [Theory]
        [InlineData(8, false, "Invalid parameters.")]
        [InlineData(9, true, "Invalid parameters.")]
        public void MalformedArgumentSetsAreRefused(int count, bool withEmpty, string message)
        {
            var values = Arguments(Launcher, Package()).Take(count).ToArray();
            if (withEmpty) values[4] = "";
            var (code, error) = Run(Pack(false, values));
            Assert.NotEqual(0, code);
            Assert.Contains(message, error);
        }

        [Fact]
        public void MissingLauncherAndMissingPackageAreRefused()
        {
            Assert.Contains("Missing launcher.", Run(Pack(false, Arguments("absent.exe", Package()))).error);
            Assert.Contains("Missing update package.", Run(Pack(false, Arguments(Launcher, "/nonexistent/package.aup"))).error);
        }

        [Fact]
        public void GzipFlaggedArgumentDecodesLikeRawOne()
        {
            // Both forms point at the same package, so the gzip path must reach the same
            // validation error and exit code as the raw one.
            string package = Package();
            var raw = Run(Pack(false, Arguments(Launcher, package)));
            var gzip = Run(Pack(true, Arguments(Launcher, package)));
            Assert.Contains("Update package validation failed.", gzip.error);
            Assert.Equal(raw.code, gzip.code);
        }
    }
}
