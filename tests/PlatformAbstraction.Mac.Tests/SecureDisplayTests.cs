using CommonRemoteControl;
using Xunit;

namespace PlatformAbstraction.Mac.Tests
{
    public class SecureDisplayTests
    {
        private readonly MacAppWindow appWindow = new MacAppWindow();
        private readonly NativeCocoaLib cocoa = NativeCocoaLib.GetInstance();

        /// <summary>
        /// xUnit builds a new instance per test, so closing here makes every test start with no
        /// overlay open.
        /// </summary>
        public SecureDisplayTests()
        {
            appWindow.CloseSecureDisplay();
        }

        [Fact]
        public void FirstDisplay_OpensTheOverlay_LaterDisplaysShareIt_CloseClosesIt()
        {
            var first = new WebRTCModel();
            var second = new WebRTCModel();

            appWindow.OpenSecureDisplay("", "token-1", 11, 0, first);
            // Index 1 is a later display: it opens nothing new and takes the displays info of the
            // overlay index 0 opened.
            appWindow.OpenSecureDisplay("", "token-1", 12, 1, second);

            Assert.NotEqual("", first.DisplaysInfo);
            Assert.Equal(cocoa.GetDisplaysInfo(), first.DisplaysInfo);
            Assert.Equal(("token-1", 11), (first.TokenID, first.Hwnd));
            Assert.Equal((first.DisplaysInfo, "token-1", 12), (second.DisplaysInfo, second.TokenID, second.Hwnd));

            appWindow.CloseSecureDisplay();
            // Once the overlay is closed, the displays info reads empty.
            Assert.Equal("", cocoa.GetDisplaysInfo());
        }

        [Fact]
        public void FirstDisplay_ReusesAnOpenOverlay()
        {
            cocoa.OpenCurrentSecureDisplay("");
            string open = cocoa.GetDisplaysInfo();
            var model = new WebRTCModel();

            appWindow.OpenSecureDisplay("", "token-2", 21, 0, model);

            Assert.Equal(open, model.DisplaysInfo);
        }

        [Fact]
        public void LaterDisplayWithoutAnOverlay_OrAParameterOfAnotherType_SetsNothing()
        {
            var model = new WebRTCModel();

            appWindow.OpenSecureDisplay("", "token-3", 31, 1, model);
            // A parameter that is not a WebRTCModel is ignored, and no overlay is opened.
            appWindow.OpenSecureDisplay("", "token-3", 32, 0, "not a model");

            Assert.Null(model.DisplaysInfo);
            Assert.Equal("", cocoa.GetDisplaysInfo());
        }

        [Fact]
        public void LockOSScreen_LocksUnlessSandboxed()
        {
            int locks = cocoa.LockCount;
            bool sandboxed = XPCBridgeShare.Instance.AppSandbox;

            XPCBridgeShare.Instance.AppSandbox = false;
            appWindow.LockOSScreen();
            Assert.Equal(locks + 1, cocoa.LockCount);

            XPCBridgeShare.Instance.AppSandbox = true;
            // AppSandbox lives on a shared instance; it is restored in finally so the change does
            // not leak into other tests.
            try
            {
                appWindow.LockOSScreen();
            }
            finally
            {
                XPCBridgeShare.Instance.AppSandbox = sandboxed;
            }
            // A sandboxed call must leave the lock count unchanged.
            Assert.Equal(locks + 1, cocoa.LockCount);
        }
    }
}
