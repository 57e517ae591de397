// Stand-in for the AppKit namespace of the .NET for macOS bindings, which are not served here.
// Only the types and members that src/ calls; they are reached only after a macOS framework call,
// which can't load off macOS, so their bodies are plain.
using System;
using Foundation;

namespace AppKit
{
    public class NSApplication : NSObject
    {
        public static NSApplication SharedApplication { get; } = new NSApplication();
    }

    [Flags]
    public enum NSApplicationActivationOptions : ulong
    {
        ActivateAllWindows = 1,
        ActivateIgnoringOtherApps = 2
    }

    public class NSRunningApplication : NSObject
    {
        public static NSRunningApplication GetRunningApplication(int pid)
        {
            return null;
        }

        public bool Activate(NSApplicationActivationOptions options)
        {
            return false;
        }
    }

    public class NSScreen : NSObject
    {
        public static NSScreen[] Screens { get; } = Array.Empty<NSScreen>();

        public double BackingScaleFactor { get; }

        public NSDictionary DeviceDescription { get; } = new NSDictionary();
    }
}
