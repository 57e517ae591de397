using NativeRTCBridge;
using Xunit;

namespace PlatformAbstraction.Mac.Tests
{
    public class AudioDeviceTests
    {
        private readonly MacAppWindow appWindow = new MacAppWindow();

        [Fact]
        public void GetMicrophoneNamesAndSpeakerNames_ListTheirOwnDevices()
        {
            // The tables are static and shared with other tests, so they are cleared before being
            // filled.
            ManagedConductor.Microphones.Clear();
            ManagedConductor.Speakers.Clear();
            ManagedConductor.Microphones[0] = "Built-in Microphone";
            ManagedConductor.Microphones[3] = "USB Headset";
            ManagedConductor.Speakers[1] = "Built-in Output";

            // Only the names come back, in the order they were added. The ids 0 and 3 are dropped.
            Assert.Equal(new[] { "Built-in Microphone", "USB Headset" }, appWindow.GetMicrophoneNames());
            Assert.Equal(new[] { "Built-in Output" }, appWindow.GetSpeakerNames());
        }

        [Fact]
        public void RequestMicrophonePermission_AsksForTheMicrophone()
        {
            ManagedConductor.PermissionRequests.Clear();

            appWindow.RequestMicrophonePermission();

            Assert.Equal(new[] { PermDeviceType.PDT_Microphone }, ManagedConductor.PermissionRequests);
        }

        [Fact]
        public void GetWebRTCConductor_GivesANewConductorWithFixedSettingsOnEachCall()
        {
            var manager = new MacWebRTCManager();

            var first = manager.GetWebRTCConductor(2, 3);
            var second = manager.GetWebRTCConductor(0, 0);

            Assert.NotSame(first, second);
            // Both calls give the same four values, so the values do not depend on the arguments.
            Assert.Equal(new[] { -1, 0, 25, 0 }, first.Values);
            Assert.Equal(new[] { -1, 0, 25, 0 }, second.Values);
        }
    }
}
