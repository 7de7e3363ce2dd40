using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace BrineVik.FrameTruth.Tests
{
    /// <summary>
    /// The window's jobs, called through its own private methods as the bridge calls them.
    /// </summary>
    public class FrameTruthWindowTests
    {
        /// <summary>
        /// Passing true makes a missing type fail the class setup, so every test fails at once
        /// rather than each with a null.
        /// </summary>
        private static readonly Type Window = Type.GetType("BrineVik.FrameTruth.FrameTruthWindow, FrameTruth", true);
        private static readonly FieldInfo ChosenPresentMon = Window.GetField("presentMonExecutable", BindingFlags.NonPublic | BindingFlags.Instance);

        static FrameTruthWindowTests()
        {
            // No message loop runs here, so a window must not take over the test thread's
            // synchronization context, or the window's awaits would never resume.
            WindowsFormsSynchronizationContext.AutoInstall = false;
        }

        private static object Call(object window, string name, params object[] args)
        {
            // Unwrapping the reflection wrapper lets the assertions see the window's own exception
            // and message.
            try { return Window.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static).Invoke(window, args); }
            catch (TargetInvocationException error) { throw error.InnerException; }
        }

        private static object NewWindow()
        {
            // Uses the non-public constructor with its one argument set to null.
            return Activator.CreateInstance(Window, BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { null }, null);
        }

        /// <summary>
        /// Calls a dialog job while a timer on the same thread answers Mono's file dialog with
        /// fileName, as a user would: the file name typed in, then Open.
        /// </summary>
        private static object WithDialogAnswer(string fileName, Func<object> job)
        {
            // This timer ticks on the test thread, and the dialog's modal loop processes its
            // ticks. It polls every 200 ms until a modal dialog is open.
            using (var timer = new Timer { Interval = 200 })
            {
                timer.Tick += delegate
                {
                    foreach (Form dialog in Application.OpenForms)
                    {
                        if (!dialog.Modal) continue;
                        // The editable combo box is the dialog's file name field.
                        Find(dialog, control => control is ComboBox && ((ComboBox)control).DropDownStyle == ComboBoxStyle.DropDown).Text = fileName;
                        // Stopped before the click, so the file name is typed and confirmed only
                        // once.
                        timer.Stop();
                        // Open closes the dialog, so nothing is walked after the click.
                        ((Button)Find(dialog, control => control is Button && control.Text.Replace("&", "") == "Open")).PerformClick();
                        return;
                    }
                };
                timer.Start();
                return job();
            }
        }

        private static Control Find(Control parent, Func<Control, bool> match)
        {
            foreach (Control control in parent.Controls)
            {
                // Depth first: the first match in a child's subtree wins over later siblings.
                Control found = match(control) ? control : Find(control, match);
                if (found != null) return found;
            }
            return null;
        }

        private static string TempFile(string name, long length, string text = null)
        {
            string path = Path.Combine(Path.GetTempPath(), "frame-truth-tests", name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // With text, length is ignored. Without it, an empty file of that length is made,
            // which is enough for checks that look only at the size.
            if (text != null) File.WriteAllText(path, text);
            else using (var file = File.Create(path)) file.SetLength(length);
            return path;
        }

        private static string StandIn(string name)
        {
            // Assumes the test output folder lies four levels below the folder that holds stubs.
            return Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "bin", name));
        }

        /// <summary>
        /// Runs job with a powershell.exe first on PATH that writes 200 KB to standard error and a
        /// line of text before the real script's output, as a chatty machine may.
        /// </summary>
        private static T WithNoisyPowerShell<T>(Func<Task<T>> job)
        {
            // The 200,000 bytes on standard error let a caller that leaves that stream unread
            // block. The leading "Starting" line checks that text ahead of the script's output is
            // tolerated.
            string script = TempFile(Path.Combine("noisy", "powershell.exe"), 0, "#!/bin/sh\nhead -c 200000 /dev/zero | tr '\\0' x >&2\necho Starting\nexec \"" + StandIn("powershell.exe") + "\" \"$@\"\n");
            // The script is written as plain text and needs the execute bit to be found on PATH.
            Process.Start("chmod", "+x \"" + script + "\"").WaitForExit();
            string path = Environment.GetEnvironmentVariable("PATH");
            // Prepended so that it is found before any other powershell.exe. PATH is restored in
            // the finally block even when the job fails.
            Environment.SetEnvironmentVariable("PATH", Path.GetDirectoryName(script) + ":" + path);
            try
            {
                Task<T> run = job();
                // A blocking wait is possible because no window synchronization context is
                // installed.
                Assert.True(run.Wait(50000), "The script's output was not read within 50 seconds.");
                return run.Result;
            }
            finally { Environment.SetEnvironmentVariable("PATH", path); }
        }

        private static string Refusal(Func<object> job)
        {
            return Assert.ThrowsAny<Exception>(job).Message;
        }

        [Fact]
        public void ChooseAuditLoadsAValidAuditAndRefusesOthers()
        {
            object window = NewWindow();
            string valid = TempFile("saved.json", 0, "{\"schema\":\"frame-truth-audit-v1\",\"memory\":{},\"games\":[],\"warnings\":[]}");
            var chosen = (Dictionary<string, object>)WithDialogAnswer(valid, () => Call(window, "ChooseAudit"));
            Assert.Equal("saved.json", chosen["name"]);
            Assert.Equal("frame-truth-audit-v1", ((Dictionary<string, object>)chosen["audit"])["schema"]);
            string other = TempFile("other.json", 0, "{\"schema\":\"frame-truth-audit-v2\",\"memory\":{},\"games\":[],\"warnings\":[]}");
            Assert.Equal("The selected file is not a valid Frame Truth audit.", Refusal(() => WithDialogAnswer(other, () => Call(window, "ChooseAudit"))));
            // 10485761 bytes is 10 × 1024 × 1024 + 1, one byte over the 10 MB limit.
            string large = TempFile("large.json", 10485761);
            Assert.Equal("The audit file is larger than 10 MB.", Refusal(() => WithDialogAnswer(large, () => Call(window, "ChooseAudit"))));
        }

        [Fact]
        public void ChoosePresentMonRefusesWhatFailsItsChecksAndKeepsTheEarlierChoice()
        {
            object window = NewWindow();
            ChosenPresentMon.SetValue(window, "/earlier/PresentMon.exe");
            // 200 × 1024 = 204800 bytes. A file whose name is not PresentMon's is refused before
            // its size is looked at.
            Assert.StartsWith("Choose an official PresentMon console executable", Refusal(() => WithDialogAnswer(TempFile("Game.exe", 200 * 1024), () => Call(window, "ChoosePresentMon"))));
            // The name passes, but 1024 bytes is refused as the wrong size.
            Assert.Equal("The selected PresentMon executable has an unexpected size.", Refusal(() => WithDialogAnswer(TempFile("PresentMon-small.exe", 1024), () => Call(window, "ChoosePresentMon"))));
            // The name and size pass, so only the signature check is left to refuse it.
            Assert.Equal("PresentMon must have a valid Intel Authenticode signature.", Refusal(() => WithDialogAnswer(TempFile("PresentMon-2.3.exe", 200 * 1024), () => Call(window, "ChoosePresentMon"))));
            // No refusal may replace a choice already made.
            Assert.Equal("/earlier/PresentMon.exe", ChosenPresentMon.GetValue(window));
        }

        [Fact]
        public async Task CaptureNeedsAChosenPresentMonAndAPlainProcessName()
        {
            object window = NewWindow();
            // The cast makes params hold one null element rather than being a null array.
            Assert.Equal("Choose the official PresentMon console executable first.", (await Assert.ThrowsAsync<Exception>(() => (Task<object>)Call(window, "RunPresentMonCapture", (object)null))).Message);
            // The process name is refused before the executable is run, so an empty file is enough
            // here.
            ChosenPresentMon.SetValue(window, TempFile("PresentMon.exe", 0));
            var options = new Dictionary<string, object> { { "processName", "games/game.exe" } };
            Assert.StartsWith("The optional process name must be", (await Assert.ThrowsAsync<Exception>(() => (Task<object>)Call(window, "RunPresentMonCapture", options))).Message);
        }

        [Fact]
        public async Task CaptureRecordsAtLeastThirtySecondsOfFrames()
        {
            object window = NewWindow();
            // Set as the signature check sets it once it passes; the stand-in is never signed.
            ChosenPresentMon.SetValue(window, StandIn("PresentMon.exe"));
            // Only 5 seconds are asked for, yet the last row must be at 30 seconds or later:
            // shorter requests are raised to 30.
            var capture = (Dictionary<string, object>)await (Task<object>)Call(window, "RunPresentMonCapture", new Dictionary<string, object> { { "seconds", 5 } });
            Assert.StartsWith("FrameTruth-", (string)capture["name"]);
            Assert.Contains(Path.Combine("Frame Truth", "Captures"), (string)capture["path"]);
            string[] rows = ((string)capture["csv"]).Trim().Split('\n');
            Assert.Equal("Application,ProcessID,TimeInSeconds,MsBetweenPresents", rows[0]);
            Assert.True(double.Parse(rows.Last().Split(',')[2]) >= 30);
        }

        private static double MeminfoMb(string name)
        {
            string line = File.ReadAllLines("/proc/meminfo").First(l => l.StartsWith(name + ":"));
            // /proc/meminfo gives kB, so 16384000 kB becomes 16000 MB.
            return double.Parse(line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[1]) / 1024;
        }

        [Fact]
        public void LiveMemoryIsReadFromThisMachine()
        {
            var memory = (Dictionary<string, object>)Call(NewWindow(), "GetLiveMemory");
            // The total is fixed, so 1 MB of slack is allowed. Available memory moves between the
            // two reads, so 512 MB is allowed.
            Assert.InRange((double)memory["total_mb"], MeminfoMb("MemTotal") - 1, MeminfoMb("MemTotal") + 1);
            Assert.InRange((double)memory["available_mb"], MeminfoMb("MemAvailable") - 512, MeminfoMb("MemAvailable") + 512);
            Assert.InRange((uint)memory["used_percent"], 0u, 100u);
        }

        [Fact]
        public void StoreSafeScanMeasuresMemoryAndDrivesAndLeavesGameplayNotTested()
        {
            var result = (Dictionary<string, object>)Call(NewWindow(), "RunNativeAudit");
            var audit = (Dictionary<string, object>)result["audit"];
            Assert.Equal("frame-truth-audit-v1", audit["schema"]);
            var findings = (List<object>)((Dictionary<string, object>)audit["health"])["findings"];
            var memory = (Dictionary<string, object>)findings[0];
            Assert.Equal("measured", memory["evidence_state"]);
            var measured = (Dictionary<string, object>)audit["memory"];
            Assert.Equal(measured["commit_percent"] + "% committed; " + measured["available_mb"] + " MB available.", memory["evidence"]);
            Assert.InRange((double)measured["available_mb"], MeminfoMb("MemAvailable") - 512, MeminfoMb("MemAvailable") + 512);
            Assert.Equal("not_tested", ((Dictionary<string, object>)findings[1])["evidence_state"]);
            var drives = (List<object>)((Dictionary<string, object>)audit["system"])["drives"];
            Assert.NotEmpty(drives);
            Assert.All(drives, drive => Assert.InRange(Convert.ToDouble(((Dictionary<string, object>)drive)["free_percent"]), 0, 100));
        }

        private static IEnumerable<string> Keys(object value, string path = "")
        {
            var section = value as Dictionary<string, object>;
            // Flattens nested dictionary keys into dotted paths without entering lists:
            // {"a":{"b":1}} gives "a" and "a.b".
            return section == null ? Enumerable.Empty<string>() : section.SelectMany(pair => new[] { path + pair.Key }.Concat(Keys(pair.Value, path + pair.Key + ".")));
        }

        [Fact]
        public async Task FullScanGivesTheStoreSafeScansShapeFromThisMachine()
        {
            object window = NewWindow();
            var result = (Dictionary<string, object>)await (Task<object>)Call(window, "RunAudit");
            Assert.Equal("Fresh Windows PC audit", result["name"]);
            var audit = (Dictionary<string, object>)result["audit"];
            Assert.Equal("frame-truth-audit-v1", audit["schema"]);
            // The full scan and the store-safe scan must produce exactly the same set of keys, in
            // any order.
            Assert.Equal(Keys(((Dictionary<string, object>)Call(window, "RunNativeAudit"))["audit"]).OrderBy(key => key), Keys(audit).OrderBy(key => key));
            Assert.True(((object[])((Dictionary<string, object>)audit["health"])["findings"]).Length >= 2);
            Assert.NotEmpty((object[])audit["top_processes"]);
            Assert.Equal("Balanced", ((Dictionary<string, object>)audit["system"])["active_power_plan"]);
            var noisy = (Dictionary<string, object>)WithNoisyPowerShell(() => (Task<object>)Call(window, "RunAudit"));
            Assert.Equal("frame-truth-audit-v1", ((Dictionary<string, object>)noisy["audit"])["schema"]);
        }

        [Fact]
        public async Task SupportedActionPreviewsAppliesAndRestoresThePowerPlan()
        {
            Process.Start("powercfg", "/setactive a1841308-3541-4fab-bc81-f71556f20b4a").WaitForExit();
            // Removing the backup makes restore depend on the backup taken by this run's apply.
            File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrineVik", "Frame Truth", "power-plan-backup.txt"));
            object window = NewWindow();
            Func<string, Task<Dictionary<string, object>>> run = async action => (Dictionary<string, object>)await (Task<object>)Call(window, "RunSupportedAction", new Dictionary<string, object> { { "action", action } });
            Assert.Equal("Power saver", (await run("preview"))["active_plan"]);
            // The preview must still be read correctly when PowerShell writes extra output.
            Assert.Equal(true, WithNoisyPowerShell(() => run("preview"))["what_if"]);
            Assert.Equal("High performance", (await run("apply"))["active_plan"]);
            Assert.Equal("Power saver", (await run("restore"))["active_plan"]);
            Assert.Equal("Unsupported optimization action.", (await Assert.ThrowsAsync<Exception>(() => run("overclock"))).Message);
            Process.Start("powercfg", "/setactive 381b4222-f694-41f0-9685-ff5bb260df2e").WaitForExit();
        }

        private static string SelfTest(string folder)
        {
            // The file exists and is empty until the self-test writes its verdict to it.
            string result = Path.GetTempFileName();
            string program = Path.Combine(folder, "FrameTruth.exe");
            // 120000 ms is the two-minute limit named in the message.
            using (Process run = Process.Start(new ProcessStartInfo("mono", "\"" + program + "\" --smoke-test \"" + result + "\"") { UseShellExecute = false }))
                Assert.True(run.WaitForExit(120000), "The self-test did not end within two minutes.");
            return File.ReadAllText(result);
        }

        [Fact]
        public void BuiltProgramPassesItsSelfTest()
        {
            Assert.Equal("passed", SelfTest(AppDomain.CurrentDomain.BaseDirectory));
            // Without the app folder the page cannot load, and the self-test still reports.
            string alone = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "frame-truth-tests", "no-app")).FullName;
            // GetFiles returns only files at the top level, so subfolders such as the app folder
            // are left behind. Overwriting lets the test run again.
            foreach (string file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory)) File.Copy(file, Path.Combine(alone, Path.GetFileName(file)), true);
            Assert.StartsWith("failed: WebView navigation failed", SelfTest(alone));
        }

        [Fact]
        public void TrustGateTakesOnlyTheAppHostOverHttpsOnItsDefaultPort()
        {
            // The target is null because these methods are static. The host must match
            // case-insensitively, so the upper-case host is accepted.
            Assert.True((bool)Call(null, "IsTrustedAppUri", "https://APP.frametruth.local/x"));
            Assert.False((bool)Call(null, "IsTrustedAppUri", "http://app.frametruth.local/x"));
            Assert.False((bool)Call(null, "IsTrustedAppUri", "https://frametruth.example/x"));
            Assert.False((bool)Call(null, "IsTrustedAppUri", "https://app.frametruth.local:8443/x"));
            Assert.False((bool)Call(null, "IsSupportedDesktopAction", "formatDisk"));
        }
    }
}
