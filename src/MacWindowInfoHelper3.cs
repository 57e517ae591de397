using AppKit;
using CoreGraphics;
using TALRORO.Common.Util;
using Foundation;
using System;
using System.Linq;
using System.Runtime.InteropServices;
using static AppWindowManager;

namespace PlatformAbstraction.Mac
{
    /// <summary>
    /// Looks up windows by their CoreGraphics window number and raises them through the
    /// Accessibility API.
    /// </summary>
    public class MacWindowInfoHelper3
    {
        #region 属性-常量
        private const string kCGWindowNumber = "kCGWindowNumber";
        private const string kCGWindowLayer = "kCGWindowLayer";
        private const string kCGWindowOwnerPID = "kCGWindowOwnerPID";
        private const string kCGWindowBounds = "kCGWindowBounds";

        /// <summary>
        /// The list returned by CGWindowListCopyWindowInfo is owned by the caller, so every
        /// non-zero result here is passed to CFRelease exactly once.
        /// </summary>
        [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics")]
        private static extern IntPtr CGWindowListCopyWindowInfo(uint option, uint relativeToWindow);

        private enum CGWindowListPosition : uint
        {
            Below = 0,
            Above,
            Floating
        }
        private struct CGWindowID : IEquatable<CGWindowID>
        {
            public static readonly CGWindowID Null = new CGWindowID { Value = 0 };
            public uint Value;
            public bool Equals(CGWindowID other)
            {
                return Value == other.Value;
            }
        }

        [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation")]
        private static extern void CFRelease(IntPtr cf);

        #endregion

        /// <summary>
        /// 通过OS API获取到目标窗口的信息
        /// </summary>
        /// <param name="windowId"></param>
        /// <returns></returns>
        public static RECT GetWindowRectFromCGWindowID(uint windowId)
        {
            //使用 CGWindowListCopyWindowInfo 获取窗口列表并提取需要的信息
            IntPtr pWindowList = IntPtr.Zero;
            try
            {
                // With IncludingWindow the query targets only the window whose number is passed,
                // so the loop below normally sees one entry at most.
                pWindowList = CGWindowListCopyWindowInfo(
                    (uint)CGWindowListOption.IncludingWindow,
                    windowId);

                if (pWindowList == IntPtr.Zero)
                {
                    MacAppWindow.LogError("未找到窗口信息。-41-");
                    return new RECT();
                }

                using var windowList = new NSArray(pWindowList);
                if (windowList.Count == 0)
                {
                    return new RECT();
                }

                nuint count = windowList.Count;
                for (nuint i = 0; i < count; ++i)
                {
                    //遍历窗口列表，找到ID符合的窗口
                    using (NSDictionary info = windowList.GetItem<NSDictionary>(i))
                    {
                        // An entry with a missing or non-numeric window number is skipped rather
                        // than treated as a match.
                        if (info[kCGWindowNumber] is NSNumber number && number.UInt32Value == windowId)
                        {
                            if (info[kCGWindowBounds] is NSDictionary boundsDict)
                            {
                                NSString X = new NSString("X");
                                NSString Y = new NSString("Y");
                                NSString Width = new NSString("Width");
                                NSString Height = new NSString("Height");

                                if (boundsDict.TryGetValue(X, out NSObject retX) &&
                                    boundsDict.TryGetValue(Y, out NSObject retY) &&
                                    boundsDict.TryGetValue(Width, out NSObject retWidth) &&
                                    boundsDict.TryGetValue(Height, out NSObject retHeight))
                                {
                                    NSNumber _x = retX as NSNumber;
                                    NSNumber _y = retY as NSNumber;
                                    NSNumber _width = retWidth as NSNumber;
                                    NSNumber _height = retHeight as NSNumber;
                                    if (_x != null && _y != null && _width != null && _height != null)
                                    {
                                        // Window bounds use a top-left origin in global display
                                        // points, so Top is the smaller Y value.
                                        var bounds = new CGRect(_x.DoubleValue, _y.DoubleValue, _width.DoubleValue, _height.DoubleValue);

                                        RECT rect = new RECT();
                                        // The int casts truncate toward zero. For example, X 10.7
                                        // and Width 100.6 give Left 10 and Right (int)111.3 = 111.
                                        rect.Left = (int)bounds.X;
                                        rect.Top = (int)bounds.Y;
                                        rect.Right = (int)(bounds.X + bounds.Width);
                                        rect.Bottom = (int)(bounds.Y + bounds.Height);
                                        return rect;
                                    }
                                }
                            }
                            // Once the matching id is seen, a window without usable bounds ends
                            // the search with an empty RECT instead of scanning further.
                            break;
                        }
                    }
                }
                // An all-zero RECT is what callers get on every failure path, including
                // exceptions.
                return new RECT();
            }
            catch (Exception e)
            {
                MacAppWindow.LogError("错误: " + e.Message);
                return new RECT();
            }
            finally
            {
                // A zero handle must not reach CFRelease, which does not accept null.
                if (pWindowList != IntPtr.Zero)
                {
                    CFRelease(pWindowList);
                }
            }
        }

        #region BringToFront

        /// <summary>
        /// 将指定窗口置顶
        /// </summary>
        /// <param name="windowId"></param>
        public static void BringAvaloniaWindowToFront(uint windowId)
        {
            TryRaiseViaAccessibility(windowId);
        }
        /// <summary>
        /// All lookup and raising runs inside InvokeOnMainThread, because the work activates
        /// applications and raises windows.
        /// </summary>
        private unsafe static void TryRaiseViaAccessibility(uint windowId)
        {
            NSApplication.SharedApplication.InvokeOnMainThread( () =>
            {
                try
                {
                    IntPtr windowList = CGWindowListCopyWindowInfo((uint)CGWindowListOption.IncludingWindow, windowId);
                    IntPtr allWindowList = IntPtr.Zero;

                    if (windowList == IntPtr.Zero)
                    {
                        return;
                    }
                    try
                    {
                        NSArray list = new NSArray(windowList);

                        // If the targeted query is empty, this falls back to the full window list,
                        // and the loop still filters by windowId.
                        if (list.Count == 0)
                        {
                            allWindowList = CGWindowListCopyWindowInfo((uint)CGWindowListOption.All, 0);
                            // Make sure the window list is valid.
                            if (allWindowList == IntPtr.Zero)
                            {
                                return;
                            }
                            else
                            {
                                list = new NSArray(allWindowList);
                            }
                        }

                        // No windows found.
                        if (list.Count == 0)
                        {
                            return;
                        }

                        nuint count = list.Count;
                        for (nuint i = 0; i < count; ++i)
                        {
                            var wnd = list.GetItem<NSDictionary>(i);

                            // Try and get the window ID.
                            var id = wnd.ValueForKey(new NSString(kCGWindowNumber)) as NSNumber;
                            // A missing id compares as null, so that entry is skipped.
                            if (id?.UInt32Value != windowId)
                                continue;
                            NSNumber pid = wnd.ValueForKey(new NSString(kCGWindowOwnerPID)) as NSNumber;

                            // Without an owner pid the application cannot be activated, so that
                            // entry is skipped.
                            if (pid != null)
                            {
                                // The title may be null. It is only used as a fallback match when
                                // an Accessibility element does not expose its window id.
                                NSString titleStr = wnd.ValueForKey(new NSString("kCGWindowName")) as NSString;
                                BringWindowToTopByPidAndWinId(pid.Int32Value, windowId, titleStr);
                            }
                        }
                    }
                    finally
                    {
                        // Both native lists are released here exactly once, whichever return path
                        // was taken.
                        if (windowList != IntPtr.Zero)
                            CFRelease(windowList);
                        if (allWindowList != IntPtr.Zero)
                            CFRelease(allWindowList);
                    }
                }
                catch (Exception e)
                {
                    // Any failure in the lookup or the raise is only logged, and the caller
                    // receives no error.
                    MacAppWindow.LogError($"AppleScript置顶失败: {e.Message}");
                }
            });
        }

        /// <summary>
        /// Activates the owning application first so the window can come in front of other apps,
        /// then raises the specific window.
        /// </summary>
        public static void BringWindowToTopByPidAndWinId(int targetPid, uint targetWinId, NSString titleStr)
        {
            var targetApp = NSRunningApplication.GetRunningApplication(targetPid);

            if (targetApp == null)
            {
                MacAppWindow.LogError("未找到目标应用"); return;
            }

            // 激活应用并置顶窗口
            targetApp.Activate(NSApplicationActivationOptions.ActivateAllWindows | NSApplicationActivationOptions.ActivateIgnoringOtherApps);

            BringWindowToFrontUsingAccessibility((uint)targetPid, targetWinId, titleStr);
        }

        #region Accessibility

        // Import AXUIElement methods
        [DllImport("/System/Library/Frameworks/ApplicationServices.framework/Versions/A/Frameworks/Accessibility.framework/Versions/A/Accessibility")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool AXIsProcessTrusted();

        /// <summary>
        /// The element returned here is released at the end of BringWindowToFrontUsingAccessibility
        /// on every path after creation.
        /// </summary>
        [DllImport("/System/Library/Frameworks/ApplicationServices.framework/ApplicationServices")]
        private static extern IntPtr AXUIElementCreateApplication(uint pid);

        [DllImport("/System/Library/Frameworks/ApplicationServices.framework/ApplicationServices")]
        private static extern int AXUIElementCopyAttributeValue(
            IntPtr element,
            IntPtr attribute,
            out IntPtr value);

        [DllImport("/System/Library/Frameworks/ApplicationServices.framework/ApplicationServices")]
        private static extern int AXUIElementPerformAction(
            IntPtr element,
            IntPtr action);

        /// <summary>
        /// This entry point maps an Accessibility window element to its CoreGraphics window number
        /// and returns 0 on success.
        /// </summary>
        [DllImport("/System/Library/Frameworks/ApplicationServices.framework/ApplicationServices", EntryPoint = "_AXUIElementGetWindow")]
        private static extern int AXUIElementGetWindow(
            IntPtr element,
            out uint windowId);

        [DllImport("/System/Library/Frameworks/ApplicationServices.framework/ApplicationServices")]
        private static extern int AXUIElementIsValid(
            IntPtr element);

        // Constants
        private static readonly IntPtr kAXWindowsAttribute = NSString.CreateNative("AXWindows");
        /// <summary>
        /// These native strings are created once and kept for the life of the process.
        /// </summary>
        private static readonly IntPtr kAXRaiseAction = NSString.CreateNative("AXRaise");
        private static readonly IntPtr kAXTitleAttribute = NSString.CreateNative("AXTitle");

        // Bring window to front using Accessibility API
        public static void BringWindowToFrontUsingAccessibility(uint targetPid, uint targetWinId, NSString titleStr)
        {
            try
            {
                // Create AXUIElement for the application
                IntPtr appElement = AXUIElementCreateApplication(targetPid);
                if (appElement == IntPtr.Zero)
                {
                    MacAppWindow.LogError("无法创建 AXUIElement（目标进程可能没有 UI）");
                    return;
                }
                
                // Get all windows
                int result = AXUIElementCopyAttributeValue(appElement, kAXWindowsAttribute, out IntPtr windowsArray);
                // A non-zero AXError or a null array ends here, and appElement is released on this
                // path because the later finally is never reached.
                if (result != 0 || windowsArray == IntPtr.Zero)
                {
                    MacAppWindow.LogError($"无法获取窗口列表 (错误代码: {result})");
                    CFRelease(appElement);
                    return;
                }

                // Find the specific window by its ID, or by title when its ID can't be read
                bool windowFound = false;
                try
                {
                    var windows = new NSArray(windowsArray);
                    nuint windowCount = windows.Count;
                    for (nuint i = 0; i < windowCount; ++i)
                    {
                        IntPtr windowElement = windows.GetItem<NSObject>(i).Handle;
                        // An element whose id can be read is matched by id only. The title
                        // comparison below runs just for elements whose id cannot be read.
                        if (AXUIElementGetWindow(windowElement, out uint windowId) == 0)
                        {
                            if (windowId != targetWinId)
                                continue;
                            // windowFound records that a match was found, not whether the raise
                            // succeeded.
                            result = AXUIElementPerformAction(windowElement, kAXRaiseAction);
                            windowFound = true;
                            break;
                        }
                        IntPtr titleValue;
                        if (AXUIElementCopyAttributeValue(windowElement, kAXTitleAttribute, out titleValue) == 0 && titleValue != IntPtr.Zero)
                        {
                            try
                            {
                                using (var title = new NSString(titleValue))
                                {
                                    // With duplicate titles, the first element whose title matches
                                    // is raised. A null titleStr never matches.
                                    if (title == titleStr)
                                    {
                                        result = AXUIElementPerformAction(windowElement, kAXRaiseAction);
                                        windowFound = true;
                                        break;
                                    }
                                }
                            }
                            finally
                            {
                                CFRelease(titleValue);
                            }
                        }
                    }
                }
                finally
                {
                    // Released after the loop whether or not a window matched or an exception was
                    // thrown.
                    CFRelease(windowsArray);
                    CFRelease(appElement);
                }

                if (!windowFound)
                {
                    MacAppWindow.LogError($"未找到窗口ID为 {targetWinId} 的窗口");
                }
            }
            catch(Exception e)
            {
                MacAppWindow.LogError( e.Message);
                Console.WriteLine(e.StackTrace);
            }
        }

        #endregion Accessibility

        #endregion
    }
}
