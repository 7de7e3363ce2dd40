using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace BrineVik.FrameTruth.Tests
{
    /// <summary>
    /// The window's jobs, called through its own private methods as the bridge calls them.
    /// </summary>
    public class FrameTruthWindowTests
    {
        private static readonly Type Window = Type.GetType("BrineVik.FrameTruth.FrameTruthWindow, FrameTruth", true);

        internal static object Call(object window, string name, params object[] args)
        {
            try { return Window.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static).Invoke(window, args); }
            catch (TargetInvocationException error) { throw error.InnerException; }
        }

        internal static object NewWindow()
        {
            return Activator.CreateInstance(Window, BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { null }, null);
        }

        private static double MeminfoMb(string name)
        {
            string line = File.ReadAllLines("/proc/meminfo").First(l => l.StartsWith(name + ":"));
            return double.Parse(line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[1]) / 1024;
        }

        [Fact]
        public void LiveMemoryIsReadFromThisMachine()
        {
            var memory = (Dictionary<string, object>)Call(NewWindow(), "GetLiveMemory");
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

        [Fact]
        public void TrustGateTakesOnlyTheAppHostOverHttpsOnItsDefaultPort()
        {
            Assert.True((bool)Call(null, "IsTrustedAppUri", "https://APP.frametruth.local/x"));
            Assert.False((bool)Call(null, "IsTrustedAppUri", "http://app.frametruth.local/x"));
            Assert.False((bool)Call(null, "IsTrustedAppUri", "https://frametruth.example/x"));
            Assert.False((bool)Call(null, "IsTrustedAppUri", "https://app.frametruth.local:8443/x"));
            Assert.False((bool)Call(null, "IsSupportedDesktopAction", "formatDisk"));
        }
    }
}
