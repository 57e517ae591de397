using System;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace PlatformAbstraction.Mac.Tests
{
    public class XPCBridgeTests
    {
        private readonly XPCBridge bridge = XPCBridge.GetInstance();

        [Fact]
        public async Task DisplayWake_CompletesWithTheHelpersAnswerForTheSecondsGiven()
        {
            Task<string> wake = bridge.DisplayWake(30);
            // The helper answers after the call has returned, and a collection in between must not lose the callback.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();

            Assert.Equal("wake scheduled in 30 s", await wake.WaitAsync(TimeSpan.FromSeconds(5)));
        }

        [Fact]
        public void IsUserLoggedIn_AllowsTheTcpServiceOnlyWhenNobodyIsLoggedIn()
        {
            // Preset the flag to the opposite of the expected result, so the assertion passes only
            // if IsUserLoggedIn writes it.
            XPCBridgeShare.Instance.AllowToTCPConnetService = MacXPCBridge.isUserLoggedInOS();

            bool loggedIn = bridge.IsUserLoggedIn();

            Assert.Equal(!loggedIn, XPCBridgeShare.Instance.AllowToTCPConnetService);
        }

        [Fact]
        public void Commands_ReachTheHelperAndItsAnswerIsPrinted()
        {
            var output = new StringWriter();
            var console = Console.Out;
            // The helper's answers are printed to the console, so output is captured and restored
            // in finally.
            Console.SetOut(output);
            try
            {
                bridge.StartService();
                bridge.SetRunAtLoadOfPlist("/tmp/x.plist", 0);
            }
            finally
            {
                Console.SetOut(console);
            }

            // The \1 backreference requires the plist file name to repeat the label that was
            // loaded.
            Assert.Matches(
                @"^XPC result: launchctl_load (\S+) /Library/LaunchDaemons/\1\.plist Root: done\n" +
                @"XPC result: RunAtLoad=0 /tmp/x\.plist: done\n$",
                output.ToString());
        }

        [Fact]
        public async Task Sandbox_StopsTheCalls()
        {
            bool sandboxed = XPCBridgeShare.Instance.AppSandbox;
            // Preset to true so the test can check that a sandboxed call leaves the flag
            // unchanged.
            XPCBridgeShare.Instance.AllowToTCPConnetService = true;
            XPCBridgeShare.Instance.AppSandbox = true;
            try
            {
                Assert.True(bridge.IsAppSandbox());
                // Under the sandbox the helper is not called, and the task completes with null.
                Assert.Null(await bridge.DisplayWake(30));
                Assert.False(bridge.IsUserLoggedIn());
                Assert.True(XPCBridgeShare.Instance.AllowToTCPConnetService);
            }
            finally
            {
                XPCBridgeShare.Instance.AppSandbox = sandboxed;
            }
        }
    }
}
