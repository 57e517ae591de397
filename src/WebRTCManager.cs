using NativeRTCBridge;

namespace PlatformAbstraction
{
    /// <summary>
    /// Hands out the WebRTC conductor of a platform layer.
    /// </summary>
    public abstract class WebRTCManager
    {
        public abstract ManagedConductor GetWebRTCConductor(int micIndex, int speaker);
    }
}
