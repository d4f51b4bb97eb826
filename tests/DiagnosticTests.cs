/*
 * xUnit tests that point the roaming AppData folder at a fresh temporary directory, then check
 * that RunDiag writes its JSON report before a folder-open failure reaches the caller, that
 * RunProcess returns the exit code with trimmed streams, and that an unsigned file reports as not
 * signed.
 */
using System;
using System.ComponentModel;
using System.IO;
using CyvaNex.ErrorReporter;
using CyvaNex.Utils;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CyvaNex.Tests
{
    public class DiagnosticTests
    {
        // A temporary roaming AppData folder (Mono reads XDG_CONFIG_HOME, Windows APPDATA).
        static readonly string AppData = Path.Combine(Path.GetTempPath(), "cyvanex-test-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Both variables are set in the static constructor, before any test in the class runs, so
        /// the config and report paths the tests build fall under the temporary folder.
        /// </summary>
        static DiagnosticTests()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", AppData);
            Environment.SetEnvironmentVariable("APPDATA", AppData);
        }

        /// <summary>
        /// The second case has no MainLocation, so the report's ConfigError must hold a
        /// RuntimeBinderException message.
        /// </summary>
        [Theory]
        [InlineData("{\"MainLocation\":{\"X\":-5000,\"Y\":100}}", "MainLocationOnScreen")]
        [InlineData("{\"Width\":800}", "ConfigError")]
        public void RunDiag_WritesReportWithConfigCheck_ThenFolderOpenFailureReachesCaller(string config, string key)
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZALDENEX-App");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "config.json"), config);
            string reportPath = Path.Combine(Config.Instance.PathLogs, "CyvaNexDiag_Report.json");
            // Deleting first means the report read below can only come from this run.
            File.Delete(reportPath);

            // The report is read after this throw, so RunDiag must write it before the folder open
            // fails.
            using (var form = new Mainframe())
                Assert.Throws<Win32Exception>(() => Diagnostic.RunDiag(form));

            var report = JObject.Parse(File.ReadAllText(reportPath));
            // One control, the Diagnostic button that Mainframe adds.
            Assert.Equal(1, (int)report["SelfAnalysis"]["MainframeControls"]);
            Assert.True((bool)report["FormIconLoaded"]);
            Assert.True((bool)report["TypedResourcesIconLoaded"]);
            if (key == "MainLocationOnScreen")
                Assert.False((bool)report[key]);
            else
                Assert.StartsWith("Microsoft.CSharp.RuntimeBinder.RuntimeBinderException", (string)report[key]);
        }

        [Fact]
        public void RunProcess_ReturnsExitCodeAndTrimmedStreams()
        {
            // The script pads both outputs with spaces and exits 3.
            var (code, stdout, stderr) = Diagnostic.RunProcess("sh", "-c \"echo ' out '; echo ' err ' >&2; exit 3\"");
            Assert.Equal((3, "out", "err"), (code, stdout, stderr));
        }

        [Fact]
        public void GetSignatureDetails_UnsignedFile_IsNotSigned()
        {
            // GetTempFileName creates an empty file, which carries no signature.
            string file = Path.GetTempFileName();
            var details = JObject.FromObject(WinTrust.GetSignatureDetails(file));
            Assert.False((bool)details["Signed"]);
            Assert.NotNull((string)details["Error"]);
        }
    }
}
