using NativeRTCBridge;

namespace PlatformAbstraction.Mac
{
    public class MacWebRTCManager : WebRTCManager
    {
        /// <summary>
        /// Both arguments are ignored; every call creates a new conductor with the same fixed
        /// settings.
        /// </summary>
        public override ManagedConductor GetWebRTCConductor(int micIndex, int speaker)
        {
            // The four constructor values are fixed and do not depend on micIndex or speaker.
            return new ManagedConductor(-1, 0, 25, 0);
        }
    }
}
