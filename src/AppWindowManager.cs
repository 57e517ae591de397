using Avalonia.Media.Imaging;
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;

/// <summary>
/// The app's window, screen and system-setting operations; each platform layer derives from it.
/// </summary>
public abstract class AppWindowManager
{
    /// <summary>
    /// Right and Bottom are edge coordinates, not sizes, so Left 10 and Right 110 give a width of
    /// 100.
    /// </summary>
    public struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    public struct VideoSrcSize
    {
        public int Width;
        public int Height;
        public float X;
        public float Y;
    }

    public class AppWindow
    {
        public string Title { get; set; }
        public int Id { get; set; }
    }

    public struct DISPLAY_DEVICE
    {
    }

    public struct DEVMODE
    {
    }

    /// <summary>
    /// Same shape as the Win32 EnumWindows callback.
    /// </summary>
    public delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

    public abstract ObservableCollection<AppWindow> GetAppWindows(uint processID);
    /// <summary>
    /// In the Mac layer an unnamed source is titled "Screen" and its 1-based place in the list, so
    /// the second one is "Screen 2". GetAppWindows does the same.
    /// </summary>
    public abstract ObservableCollection<AppWindow> GetScreenWindows();
    /// <summary>
    /// The Mac layer passes type and id on to the conductor unchanged, and gives null for a
    /// negative id without asking it.
    /// </summary>
    public abstract Bitmap GetThumbnail(int type, int hwnd);
    public abstract string GetProcessName(int id);
    public abstract void CaptureRestore(int id);
    public abstract void IsTopmost(IntPtr hwnd);
    public abstract bool IsVisible(IntPtr hwnd);
    public abstract bool IsMinimized(IntPtr hwnd);
    public abstract IntPtr SetWindowLong(IntPtr hwnd, int nIndex, IntPtr deNewLong);
    public abstract IntPtr CallWindow(IntPtr OriginalWndProc, IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam);
    public abstract uint GetCurrentProcessId(IntPtr handle);
    public abstract bool GetWindowAsRect(IntPtr windowHandle, out RECT rect);
    public abstract bool RetrieveDisplayDevices(uint deviceIndex, ref DISPLAY_DEVICE lpDisplayDevice);
    public abstract bool RetrieveDisplaySettings(string name, ref DEVMODE dEVMODE);
    public abstract bool EnumWindowsImp(EnumWindowsProc lpEnumFunc, IntPtr lParam);
    public abstract bool SetWindowForeground(IntPtr hWnd);
    /// <summary>
    /// The Mac layer lists only the names, in the order the conductor gives them, and drops the
    /// ids.
    /// </summary>
    public abstract ObservableCollection<string> GetMicrophoneNames();
    public abstract ObservableCollection<string> GetSpeakerNames();
    public abstract bool HasScreenRecordingPermission();
    public abstract void OpenScreenRecording();
    public abstract int HasMicrophonePermission();
    public abstract void RequestMicrophonePermission();
    public abstract void OpenMicrophone();
    public abstract bool IsAccessibilityGranted();
    public abstract void OpenAccessibilitySettings();
    public abstract string GetVideoSourceName(uint index);
    public abstract VideoSrcSize GetDisplaySize(int displayID);
    /// <summary>
    /// In the Mac layer, below macOS 11 this takes one thumbnail of the first listed screen.
    /// </summary>
    public abstract void OpenSystemScreenRecording();
    public abstract void OpenSystemAccessibility();
    public abstract void PreventSleep();
    public abstract void AllowSleep();
    public abstract void CloseSecureDisplay();
    public abstract void OpenSecureDisplay(string windowStation, string tokenID, int hwnd, int displayCount, object parameter);
    public abstract void SendSessionStatusToSecureDisplay(string message);
    public abstract Process[] GetOpenedSecureDisplay();
    public abstract void CloseOpenedSecureDisplay(Process[] processes);
    public abstract bool IsSupportSecureDisplayFunction();
    public abstract void LockOSScreen();
    public abstract bool IsScreenLocked();
    public abstract bool CanAccessPath(string path);
    public abstract void OpenFilesAndFolderSetting();
    public abstract void PreventDisplaySleep();
    public abstract void AllowDisplaySleep();
    public abstract bool IsDisplaySleeping(int id);
    public abstract bool IsFileVaultEnabled();
}
