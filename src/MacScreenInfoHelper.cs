using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using static AppWindowManager;
using static MacKeyMouseSimulator;

namespace PlatformAbstraction.Mac
{
    /// <summary>
    /// Caches one display's width, height and capture scale in static fields, so all callers share
    /// a single cached source at a time.
    /// </summary>
    public class MacScreenInfoHelper
    {
        // 定义 CGRect 结构
        private struct CGRect
        {
            public CGPoint origin;
            public CGSize size;
        }

        // 定义 CGSize 结构
        private struct CGSize
        {
            public double width;
            public double height;
        }

        // 导入 CoreGraphics 框架中的 CGDisplayBounds 函数
        [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics", EntryPoint = "CGDisplayBounds", CallingConvention = CallingConvention.Cdecl)]
        private static extern CGRect CGDisplayBounds(uint displayId);

        // 导入 CGMainDisplayID 函数
        [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics", EntryPoint = "CGMainDisplayID", CallingConvention = CallingConvention.Cdecl)]
        private static extern uint CGMainDisplayID();

        // 获取分辨率
        private static double mWidth = 0;
        private static double mHeight = 0;
        private static double mScale = 0;

        /// <summary>
        /// Starts at a value no real source index should match, so the first GetDisplayScale call
        /// always resets and recomputes the scale.
        /// </summary>
        private static int lastSourceIndex = -1003;


        /// <summary>
        /// Clears the cached size and scale; the getters return 0 until a GetDisplayResolution call
        /// fills them again.
        /// </summary>
        public static void resetDiplaySize() {
            mWidth = 0;
            mHeight = 0;
            mScale = 0;
        }
        // 获取分辨率
        public static int getDisplayWidth() {
             // Returns the cached width truncated to int, or 0 if no resolution has been read
             // since the last reset.
             return (int)mWidth;
        }


        // 获取分辨率
        public static int getDisplayHeight()
        {
            return (int)mHeight;
        }

        /// <summary>
        /// Besides returning the bounds, this overwrites the cached width and height that
        /// GetDisplayScale reads right after the call.
        /// </summary>
        public static (double, double) GetDisplayResolution(int displayID)
        {
            // 调用 CGDisplayBounds 函数获取显示器的边界
            CGRect bound = CGDisplayBounds((uint)displayID);

            mWidth = bound.size.width;
            mHeight = bound.size.height;

            return (bound.size.width, bound.size.height);
        }


        public static (double, double) GetDisplayResolution2()
        {
            // 调用 CGDisplayBounds 函数获取显示器的边界
            CGRect bound = CGDisplayBounds(CGMainDisplayID());

            mWidth = bound.size.width;
            mHeight = bound.size.height;

            return (bound.size.width, bound.size.height);
        }



        /// <summary>
        /// Reads bounds fresh without touching the cache; on an exception every field comes back as
        /// -1 so callers can tell failure from a real size.
        /// </summary>
        public static AppWindowManager.VideoSrcSize GetDisplaySize(int _displayID)
        {
            try
            {
                AppWindowManager.VideoSrcSize size = new AppWindowManager.VideoSrcSize();

                // 调用 CGDisplayBounds 函数获取显示器的边界
                CGRect bound = CGDisplayBounds((uint)_displayID);

                size.Width = (int)bound.size.width;
                size.Height = (int)bound.size.height;
                size.X = (float)bound.origin.X;
                size.Y = (float)bound.origin.Y;

                return size;

            }
            catch (Exception ex)
            {
                return new AppWindowManager.VideoSrcSize { Height = -1, Width = -1, X = -1, Y = -1};
            }
        }

        public static void resetMScare() {
            mScale = 0;
        }


        /// <summary>
        /// Returns the ratio of captured pixel width to the source's width in points, e.g. 2880
        /// captured over 1440 points gives 2.0. A sourceType of 0 means a display ID; anything else
        /// is treated as a window ID.
        /// </summary>
        public static double GetDisplayScale(float realWidth, int sourceIndex, int sourceType)
        {
            try
            {
                // A change of source drops the cached scale, so a value computed for one display
                // or window is never reused for another.
                if (lastSourceIndex != sourceIndex)
                {
                    resetMScare();
                    lastSourceIndex = sourceIndex;
                }

                if (mScale == 0)
                {
                    // 获取当前设置下的分辨率
                    if (sourceType == 0)
                    {
                        var (_width, _height) = GetDisplayResolution(sourceIndex);
                        MacAppWindow.LogInfo("get mWidth -119- = " + mWidth.ToString());

                        // some device type is -1
                        if (mWidth <= 0) {
                            (_width, _height) = GetDisplayResolution2();
                            MacAppWindow.LogInfo("get mWidth -119- 2 = " + mWidth.ToString());
                        }

                        // Guards the division; with a zero width mScale stays 0 and is replaced by
                        // 1 below.
                        if (mWidth > 0)
                        {
                            mScale = realWidth / mWidth;
                        }

                    }
                    else
                    {
                        // The window width comes from the bounds in points; an empty RECT gives
                        // width 0 and leaves the scale unset.
                        AppWindowManager.RECT winRect = MacWindowInfoHelper3.GetWindowRectFromCGWindowID((uint)sourceIndex);
                        int winWidth = winRect.Right - winRect.Left;
                        if (winWidth > 0)
                        {
                            mScale = realWidth / (double)winWidth;
                        }
                    } 
                }
            }
            catch (Exception ex)
            {
                MacAppWindow.LogError(ex.Message + "-119-");
            }

            // Any failure, exception or non-positive result ends up as 1, so callers never receive
            // 0 or a negative scale.
            if (mScale <= 0) {
                mScale = 1;
            }

            return mScale;
        }
        // 获取所有显示器的分辨率
        public static List<(double width, double height)> GetAllDisplaysResolution()
        {
            var resolutions = new List<(double width, double height)>();

            // 获取所有显示器的ID
            int maxDisplays = 10; // 假设最多10个显示器
            // Only the first maxDisplays IDs are returned, so any further online displays are left
            // out of the list.
            uint[] displayIDs = new uint[maxDisplays];
            uint displayCount = 0;

            CGError result = CGGetOnlineDisplayList((uint)maxDisplays, displayIDs, ref displayCount);

            // Unlike the other helpers this throws instead of returning a default, so callers must
            // handle the exception.
            if (result != CGError.Success)
            {
                throw new Exception($"Failed to get display list: {result}");
            }

            // 遍历所有显示器，获取它们的分辨率
            for (int i = 0; i < displayCount; i++)
            {
                CGRect bound = CGDisplayBounds(displayIDs[i]);
                resolutions.Add((bound.size.width, bound.size.height));
            }

            return resolutions;
        }


        // 计算两点之间的欧几里得距离
        public static double CalculateDistance(CGPoint p1, CGPoint p2)
        {
            double dx = p1.X - p2.X;
            double dy = p1.Y - p2.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        // CoreGraphics 库路径
        private const string CoreGraphicsLibrary = "/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics";

        #region 错误代码枚举

        private enum CGError : int
        {
            Success = 0,
            Failure = 1000
        }

        #endregion

        #region P/Invoke 声明

        // 获取显示器列表
        [DllImport(CoreGraphicsLibrary, EntryPoint = "CGGetOnlineDisplayList")]
        private static extern CGError CGGetOnlineDisplayList(
            uint maxDisplays,
            [Out] uint[] onlineDisplays,
            ref uint displayCount);

        #endregion


        // 获取主显示器的缩放系数
        public static double GetMainScreenScale()
        {
            return GetScreenScaleByDisplayId(CGMainDisplayID());
        }

        // 通过显示器ID获取缩放系数
        public static double GetScreenScaleByDisplayId(uint displayId)
        {
            // The factor is taken from the NSScreen whose screen number is displayId, or from the
            // first NSScreen when none is, and 1.0 is returned if that lookup throws.
            try
            {
                double scale = AppKit.NSScreen.Screens[0].BackingScaleFactor;
                foreach (var screen in AppKit.NSScreen.Screens)
                    if ((screen.DeviceDescription["NSScreenNumber"] as Foundation.NSNumber)?.UInt32Value == displayId)
                        scale = screen.BackingScaleFactor;
                return scale;
            }
            catch
            {
                return 1.0;
            }
        }

        // 方法1：通过CGImage尺寸比 (100% 不太准确)
        private static double GetScaleViaCGImage(uint displayId)
        {
            // Returns 0 when no image can be created; the image is released in finally on every
            // path.
            IntPtr image = CGDisplayCreateImage(displayId);
            if (image == IntPtr.Zero) return 0;

            try
            {
                uint width = CGImageGetWidth(image);
                uint height = CGImageGetHeight(image);
                CGRect bounds = CGDisplayBounds(displayId);

                // 计算宽高比例的平均值
                double scaleX = width / bounds.size.width;
                double scaleY = height / bounds.size.height;

                // Averages the horizontal and vertical ratios and rounds to one decimal, e.g.
                // 2880/1440 and 1800/900 give 2.0.
                return Math.Round((scaleX + scaleY) / 2, 1);
            }
            finally
            {
                if (image != IntPtr.Zero)
                    CGImageRelease(image);
            }
        }
        
        // 方法2：通过显示模式分析 (100% 不太准确)
        private static double GetScaleViaDisplayMode(uint displayId)
        {
            IntPtr mode = CGDisplayCopyDisplayMode(displayId);
            if (mode == IntPtr.Zero) return 0;

            try
            {
                double pixelWidth = CGDisplayModeGetPixelWidth(mode);
                double logicalWidth = CGDisplayModeGetWidth(mode);
                
                // Returns 1 rather than dividing by a zero logical width.
                if(logicalWidth <= 0) { return 1; }
                
                return Math.Round(pixelWidth / logicalWidth, 1);
            }
            finally
            {
                if (mode != IntPtr.Zero)
                    CGDisplayModeRelease(mode);
            }
        }
        
        // 方法3：通过窗口捕获法 (100% 不太准确)
        private static double GetScaleViaWindowCapture(uint displayId)
        {
            // 创建全屏捕获区域
            CGRect bounds = CGDisplayBounds(displayId);

            // 捕获整个屏幕
            IntPtr image = CGWindowListCreateImage(bounds,kCGWindowListOptionAll,kCGNullWindowID,0);

            // Falls back to 1.0, unlike the other two methods, which return 0 when no image is
            // produced.
            if (image == IntPtr.Zero) return 1.0;

            try
            {
                // 获取捕获图像尺寸
                uint capturedWidth = CGImageGetWidth(image);
                uint capturedHeight = CGImageGetHeight(image);

                // 计算缩放比例
                double scaleX = capturedWidth / bounds.size.width;
                double scaleY = capturedHeight / bounds.size.height;

                return Math.Round((scaleX + scaleY) / 2, 1);
            }
            finally
            {
                if (image != IntPtr.Zero)
                    CGImageRelease(image);
            }
        }
        
        [DllImport(CoreGraphicsLibrary, EntryPoint = "CGDisplayCreateImage")]
        private static extern IntPtr CGDisplayCreateImage(uint displayId);

        [DllImport(CoreGraphicsLibrary, EntryPoint = "CGImageGetWidth")]
        private static extern uint CGImageGetWidth(IntPtr image);

        [DllImport(CoreGraphicsLibrary, EntryPoint = "CGImageGetHeight")]
        private static extern uint CGImageGetHeight(IntPtr image);

        [DllImport(CoreGraphicsLibrary, EntryPoint = "CGImageRelease")]
        private static extern void CGImageRelease(IntPtr image);
        
        [DllImport(CoreGraphicsLibrary, EntryPoint = "CGDisplayCreateImageForRect")]
        private static extern IntPtr CGDisplayCreateImageForRect(uint displayId, CGRect rect);

        [DllImport(CoreGraphicsLibrary, EntryPoint = "CGWindowListCreateImage")]
        private static extern IntPtr CGWindowListCreateImage(
            CGRect screenBounds,
            uint listOption,
            uint windowID,
            uint imageOption);
        
        
        [DllImport(CoreGraphicsLibrary, EntryPoint = "CGDisplayCopyDisplayMode")]
        private static extern IntPtr CGDisplayCopyDisplayMode(uint displayId);

        [DllImport(CoreGraphicsLibrary, EntryPoint = "CGDisplayModeGetPixelWidth")]
        private static extern double CGDisplayModeGetPixelWidth(IntPtr mode);

        [DllImport(CoreGraphicsLibrary, EntryPoint = "CGDisplayModeGetWidth")]
        private static extern double CGDisplayModeGetWidth(IntPtr mode);

        [DllImport(CoreGraphicsLibrary, EntryPoint = "CGDisplayModeRelease")]
        private static extern void CGDisplayModeRelease(IntPtr mode);
        

        // 常量定义
        private const uint kCGNullWindowID = 0;
        private const uint kCGWindowListOptionAll = 0;
    }
}
