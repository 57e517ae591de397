using AppKit;
using Foundation;
using System;
using System.Runtime.InteropServices;
using static AppWindowManager;
using CoreGraphics;


namespace PlatformAbstraction.Mac
{
    /// <summary>
    /// Looks up one window's bounds through the CoreGraphics window list.
    /// </summary>
    public class MacWindowInfoHelper2
    {
        // 导入CoreGraphics函数
        [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics", EntryPoint = "CGWindowListCopyWindowInfo")]
        private static extern IntPtr CGWindowListCopyWindowInfo(uint option, uint windowID);

        [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", EntryPoint = "CFRelease")]
        private static extern void CFRelease(IntPtr handle);

        // 常量定义
        private const uint kCGWindowListOptionIncludingWindow = 0x8;
        private const string kCGWindowNumber = "kCGWindowNumber";
        private const string kCGWindowBounds = "kCGWindowBounds";

        /// <summary>
        /// An empty RECT (all zeros) is returned when the window is not found, its bounds are
        /// incomplete, or an exception occurs, so a zero width signals failure.
        /// </summary>
        public static AppWindowManager.RECT GetWindowRectFromCGWindowID(uint windowId)
        {
            AppWindowManager.RECT rect = new AppWindowManager.RECT();
            IntPtr windowInfo = IntPtr.Zero;

            try
            {
                // Asking for a single window still returns an array, so each entry's window number
                // is checked against the ID.
                windowInfo = CGWindowListCopyWindowInfo(kCGWindowListOptionIncludingWindow, windowId);
                if (windowInfo == IntPtr.Zero)
                {
                    Console.WriteLine("未找到窗口信息。");
                    return rect;
                }

                // The wrapper is disposed without releasing the array; the finally block releases
                // it once through CFRelease.
                using var winList = new NSArray(windowInfo);
                if (winList.Count == 0)
                    return rect;

                for (nuint i = 0; i < winList.Count; i++)
                {
                    using var dict = winList.GetItem<NSDictionary>(i);
                    var widNumber = dict[kCGWindowNumber] as NSNumber;

                    // Only the first matching entry is used; if its bounds are missing or not
                    // numeric, the loop stops and the empty RECT is returned.
                    if (widNumber != null && widNumber.UInt32Value == windowId)
                    {
                        var boundsDict = dict[kCGWindowBounds] as NSDictionary;
                        if (boundsDict != null)
                        {
                            // 从NSDictionary中获取键值对
                            var xKey = new NSString("X");
                            var yKey = new NSString("Y");
                            var wKey = new NSString("Width");
                            var hKey = new NSString("Height");

                            if (boundsDict.TryGetValue(xKey, out NSObject xValue) &&
                                boundsDict.TryGetValue(yKey, out NSObject yValue) &&
                                boundsDict.TryGetValue(wKey, out NSObject wValue) &&
                                boundsDict.TryGetValue(hKey, out NSObject hValue))
                            {
                                var xNumber = xValue as NSNumber;
                                var yNumber = yValue as NSNumber;
                                var wNumber = wValue as NSNumber;
                                var hNumber = hValue as NSNumber;

                                if (xNumber != null && yNumber != null && wNumber != null && hNumber != null)
                                {
                                    var bounds = new CoreGraphics.CGRect(
                                        xNumber.DoubleValue,
                                        yNumber.DoubleValue,
                                        wNumber.DoubleValue,
                                        hNumber.DoubleValue
                                    );

                                    // The values are truncated to int, so fractional point
                                    // positions and sizes are dropped, e.g. X 10.7 with width
                                    // 100.5 gives Left 10 and Right 111.
                                    rect.Left = (int)bounds.X;
                                    rect.Top = (int)bounds.Y;
                                    rect.Right = (int)(bounds.X + bounds.Width);
                                    rect.Bottom = (int)(bounds.Y + bounds.Height);
                                    return rect;
                                }
                            }
                        }
                        break;
                    }
                }

                return rect;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"错误: {ex.Message}");
                return rect;
            }
            finally
            {
                // Releases the array whenever it was obtained, including after an early return or
                // exception.
                if (windowInfo != IntPtr.Zero)
                    CFRelease(windowInfo);
            }
        }

    }
}
