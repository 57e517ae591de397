using NativeRTCBridge;
using System.Linq;
using Xunit;

namespace PlatformAbstraction.Mac.Tests
{
    public class CaptureSourceTests
    {
        public CaptureSourceTests()
        {
            ManagedConductor.Screens.Clear();
            ManagedConductor.Applications.Clear();
        }

        [Fact]
        public void GetScreenWindows_ListsTheScreensWithAnUnnamedOneAsScreenN()
        {
            ManagedConductor.Screens[7] = "Built-in Display";
            ManagedConductor.Screens[9] = "";

            var screens = new MacAppWindow().GetScreenWindows();

            Assert.Equal(new[] { (7, "Built-in Display"), (9, "Screen 2") }, screens.Select(s => (s.Id, s.Title)));
        }
    }
}
