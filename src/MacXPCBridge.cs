using TALRORO.Common.Util;
using Foundation;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace PlatformAbstraction.Mac
{
    /// <summary>
    /// Forwards service tasks to the native helper library. Every call does nothing, or returns
    /// false or null, when the app runs sandboxed.
    /// </summary>
    public class MacXPCBridge : XPCBridge
    {
        /// <summary>
        /// Native code calls back with a C string pointer, which is read as ANSI.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void CallbackDelegate(IntPtr strPtr);

        [DllImport("libXPCBridge.dylib", CallingConvention = CallingConvention.Cdecl)]
        public static extern void RunXPCCommand(string cmd, string path, string content, string label, CallbackDelegate callback);

        [DllImport("libXPCBridge.dylib", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool isUserLoggedInOS();

        [DllImport("libXPCBridge.dylib", CallingConvention = CallingConvention.Cdecl)]
        public static extern void modifyRunAtLoadCmd(string path, int load, CallbackDelegate callback);

        [DllImport("libXPCBridge.dylib", CallingConvention = CallingConvention.Cdecl)]
        public static extern void ScheduleWakeEvent(string time, CallbackDelegate callback);

        /// <summary>
        /// The helper answers after the call has returned, so each callback is kept here until it has run.
        /// </summary>
        private static readonly HashSet<CallbackDelegate> PendingCallbacks = new HashSet<CallbackDelegate>();

        /// <summary>
        /// Keeps a strong reference to the delegate so the GC cannot collect it while native code
        /// still holds its pointer. The delegate removes itself before running onResult. A callback
        /// that never fires stays in the set.
        /// </summary>
        private static CallbackDelegate KeepUntilCalled(Action<IntPtr> onResult)
        {
            CallbackDelegate callback = null;
            callback = (ptr) =>
            {
                // The set is locked because callbacks may arrive on threads other than the
                // caller's.
                lock (PendingCallbacks) PendingCallbacks.Remove(callback);
                onResult(ptr);
            };
            lock (PendingCallbacks) PendingCallbacks.Add(callback);
            return callback;
        }

        public MacXPCBridge() { }
        #region XPC

        public override void StartService()
        {
            if(XPCBridgeShare.Instance.AppSandbox)
            {
                return;
            }

            RunXPCCommand("launchctl_load",
                            "/Library/LaunchDaemons/com.WellaNo.TeamAnywhere.service.plist",
                             "Root",
                            "com.WellaNo.TeamAnywhere.service",
                            KeepUntilCalled((ptr) =>
                            {
                                string s = Marshal.PtrToStringAnsi(ptr);
                                Console.WriteLine("XPC result: " + s);
                            }));
        }

        public override void StopService()
        {
            if (XPCBridgeShare.Instance.AppSandbox)
            {
                return;
            }

            RunXPCCommand("launchctl_unload",
                            "/Library/LaunchDaemons/com.WellaNo.TeamAnywhere.service.plist",
                             "Root",
                            "com.WellaNo.TeamAnywhere.service",
                            KeepUntilCalled((ptr) =>
                            {
                                string s = Marshal.PtrToStringAnsi(ptr);
                                Console.WriteLine("XPC result: " + s);
                            }));


        }

        public override void  SetPathPermission(string path)
        {
            if (XPCBridgeShare.Instance.AppSandbox)
            {
                return;
            }
            RunXPCCommand("setPathPermission",
                            path,
                             "Root",
                            "com.WellaNo.TeamAnywhere.service",
                            KeepUntilCalled((ptr) =>
                            {
                                string s = Marshal.PtrToStringAnsi(ptr);
                                Console.WriteLine("XPC result: " + s);
                            }));
        }




        public override bool IsUserLoggedIn()
        {
           if (XPCBridgeShare.Instance.AppSandbox)
           {
                return false;
           }

            bool userLoggedIn = isUserLoggedInOS();
            // As a side effect of every call, TCP connection to the service is allowed only while
            // no user is logged in.
            XPCBridgeShare.Instance.AllowToTCPConnetService = !userLoggedIn;
            return userLoggedIn;
        }


        public override void SetRunAtLoadOfPlist(string path, int runAtLoad)
        {
            if (XPCBridgeShare.Instance.AppSandbox)
            {
                return;
            }
            modifyRunAtLoadCmd(path, runAtLoad,
                           KeepUntilCalled((ptr) =>
                           {
                               string s = Marshal.PtrToStringAnsi(ptr);
                               Console.WriteLine("XPC result: " + s);
                           }));
        }


        //没有ClientServer可能会sleep，使用服务提供唤醒能力
        public override Task<string> DisplayWake(int time)
        {
            // 先判断是否运行在沙盒中。
            if (XPCBridgeShare.Instance.AppSandbox)
            {
                // A null result means no wake was scheduled because the app is sandboxed.
                return Task.FromResult<string>(null);
            }
            LogUtil.LogInfo("start to send ScheduleWakeEvent to service, time=" + time);
            TaskCompletionSource<string> tcs = new TaskCompletionSource<string>();
            // The time is sent as its decimal string form.
            ScheduleWakeEvent(time.ToString(), 
            KeepUntilCalled((ptr) =>
            {
                try
                {
                    var result = Marshal.PtrToStringAnsi(ptr);
                    LogUtil.LogInfo("wake result: " + result);
                    // The task completes only when the native callback runs, so it never completes
                    // if the helper never answers.
                    tcs.SetResult(result);
                }
                catch (Exception ex)
                {
                    tcs.SetException(ex);
                }
            }));
            return tcs.Task;
        }
        #endregion

        public override bool IsAppSandbox()
        {
            return XPCBridgeShare.Instance.AppSandbox;
        }
    }

    /// <summary>
    /// Lazily created, process-wide holder for the sandbox and TCP flags.
    /// </summary>
    public class XPCBridgeShare
    {
        public XPCBridgeShare()
        {
            // Sandbox mode is decided by whether the marker file exists under the app base
            // directory. The AppSandbox setter can still change it later.
            if (File.Exists(Path.Combine(AppContext.BaseDirectory, "Resource/AppSandbox.txt")))
            {
               isSandBox = true;
            }
            else
            {
                isSandBox = false;
            }
        }

        private static XPCBridgeShare m_XPCInstance = null;
        private static object m_syncXPCLock = new object();
        public static XPCBridgeShare Instance
        {
            get
            {
                // Double-checked locking ensures only one instance is created even when the first
                // accesses run concurrently.
                if (m_XPCInstance == null)
                {
                    lock (m_syncXPCLock)
                    {
                        if (m_XPCInstance == null)
                        {
                            m_XPCInstance = new XPCBridgeShare();
                        }
                    }
                }
                return m_XPCInstance;
            }
        }

        bool isTCPConnectService = false;
        public bool AllowToTCPConnetService { get { return isTCPConnectService; } set { isTCPConnectService = value; } }

        bool isSandBox = false;
        public bool AppSandbox { get { return isSandBox; } set { isSandBox = value; } }

    }
}
