using System;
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
