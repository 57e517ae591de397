// Stand-in for the native Cocoa helper that opens the secure-display overlay window and locks the
// screen, which exists only on macOS. It keeps the overlay's window id and counts the locks.
namespace PlatformAbstraction.Mac
{
    public class NativeCocoaLib
    {
        private static readonly NativeCocoaLib m_Instance = new NativeCocoaLib();

        private int m_NextWindowId = 1;
        private string m_WindowId = "";

        public static NativeCocoaLib GetInstance()
        {
            return m_Instance;
        }

        /// <summary>
        /// How many times the screen was locked.
        /// </summary>
        public int LockCount { get; private set; }

        /// <summary>
        /// Opens an overlay with a new window id; dylibDir is where the native helper would load from.
        /// </summary>
        public void OpenCurrentSecureDisplay(string dylibDir)
        {
            m_WindowId = (m_NextWindowId++).ToString();
        }

        /// <summary>
        /// The open overlay's window id, or "" when none is open.
        /// </summary>
        public string GetDisplaysInfo()
        {
            return m_WindowId;
        }

        public void CloseCurrentSecureDisplay()
        {
            m_WindowId = "";
        }

        public void LockOSScreen()
        {
            LockCount++;
        }
    }
}
