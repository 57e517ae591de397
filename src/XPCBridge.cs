using PlatformAbstraction.Mac;
using System.Threading.Tasks;

namespace PlatformAbstraction
{
    /// <summary>
    /// Commands for the app's privileged helper service.
    /// </summary>
    public abstract class XPCBridge
    {
        private static XPCBridge m_Instance = null;
        private static readonly object m_syncLock = new object();

        /// <summary>
        /// The one bridge of this platform layer, created on first use.
        /// </summary>
        public static XPCBridge GetInstance()
        {
            lock (m_syncLock)
            {
                return m_Instance ??= new MacXPCBridge();
            }
        }

        public abstract void StartService();
        public abstract void StopService();
        public abstract void SetPathPermission(string path);
        public abstract bool IsUserLoggedIn();
        public abstract void SetRunAtLoadOfPlist(string path, int runAtLoad);
        public abstract Task<string> DisplayWake(int time);
        public abstract bool IsAppSandbox();
    }
}
