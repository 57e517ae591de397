using NativeRTCBridge;
using System.Linq;
using Xunit;

namespace PlatformAbstraction.Mac.Tests
{
    public class CaptureSourceTests
    {
        private readonly MacAppWindow appWindow = new MacAppWindow();

        /// <summary>
        /// xUnit makes a new instance for each test, so every test starts with empty tables and no
        /// requests.
        /// </summary>
        public CaptureSourceTests()
        {
            ManagedConductor.Screens.Clear();
            ManagedConductor.Applications.Clear();
            ManagedConductor.ThumbnailRequests.Clear();
        }

        [Fact]
        public void GetScreenWindows_ListsTheScreensWithAnUnnamedOneAsScreenN()
        {
            ManagedConductor.Screens[7] = "Built-in Display";
            ManagedConductor.Screens[9] = "";

            var screens = appWindow.GetScreenWindows();

            // The fallback uses the place in the list, not the id: id 9 is second, so it becomes
            // "Screen 2".
            Assert.Equal(new[] { (7, "Built-in Display"), (9, "Screen 2") }, screens.Select(s => (s.Id, s.Title)));
        }

        [Fact]
        public void GetAppWindows_ListsTheApplicationsAndNotTheScreens()
        {
            ManagedConductor.Screens[1] = "Built-in Display";
            ManagedConductor.Applications[42] = "";
            ManagedConductor.Applications[43] = "Terminal";

            var apps = appWindow.GetAppWindows(0);

            // Applications take the same fallback: 42 is first, so it becomes "Screen 1".
            Assert.Equal(new[] { (42, "Screen 1"), (43, "Terminal") }, apps.Select(a => (a.Id, a.Title)));
        }

        [Fact]
        public void EmptyTables_GiveEmptyLists()
        {
            Assert.Empty(appWindow.GetScreenWindows());
            Assert.Empty(appWindow.GetAppWindows(0));
        }

        [Fact]
        public void GetThumbnail_GivesTheConductorsBitmapOfTheSourceAsked()
        {
            var bitmap = appWindow.GetThumbnail(1, 43);

            Assert.Equal(ManagedConductor.ThumbnailWidth, bitmap.PixelSize.Width);
            Assert.Equal(ManagedConductor.ThumbnailHeight, bitmap.PixelSize.Height);
            // Recorded as (id, type), so asking for type 1, id 43 records (43, 1).
            Assert.Equal(new[] { (43, 1) }, ManagedConductor.ThumbnailRequests);
        }

        [Fact]
        public void GetThumbnail_OfANegativeId_IsNullWithoutAskingTheConductor()
        {
            Assert.Null(appWindow.GetThumbnail(0, -1));
            // Nothing is recorded, so the conductor was never asked.
            Assert.Empty(ManagedConductor.ThumbnailRequests);
        }

        [Fact]
        public void OpenSystemScreenRecording_BelowMacOS11_TakesOneThumbnailOfTheFirstScreen()
        {
            ManagedConductor.Screens[5] = "Left";
            ManagedConductor.Screens[6] = "Right";

            appWindow.OpenSystemScreenRecording();

            // Only the first screen, id 5, as type 0. The second screen, id 6, is never asked for.
            Assert.Equal(new[] { (5, 0) }, ManagedConductor.ThumbnailRequests);
        }
    }
}
