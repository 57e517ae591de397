using System;
using Foundation;
using System.Runtime.InteropServices;
using static MacKeyMouseSimulator;

namespace PlatformAbstraction.Mac
{
    /// <summary>
    /// Reads Caps Lock and Shift state and posts synthetic Shift events through the HID system tap.
    /// </summary>
    public class MacShiftCapsLockHelper
    {
        [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics", EntryPoint = "CGEventSourceCreate", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr CGEventSourceCreate(MacKeyCodeHelper.CGEventSourceStateID eventSourceState);

        [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics", EntryPoint = "CGEventSourceFlagsState", CallingConvention = CallingConvention.Cdecl)]
        private static extern ulong CGEventSourceFlagsState(MacKeyCodeHelper.CGEventSourceStateID stateID);

        [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics", EntryPoint = "CGEventCreateKeyboardEvent")]
        private static extern IntPtr CGEventCreateKeyboardEvent(IntPtr source, uint virtualKey, bool keyDown);
        
        [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics", EntryPoint = "CGEventPost")]
        public static extern void CGEventPost(MacKeyMouseSimulator.CGEventTapLocation tapLocation, IntPtr cgEvent);

        [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", EntryPoint = "CFRelease", CallingConvention = CallingConvention.Cdecl)]
        private static extern void CFRelease(IntPtr ptr);
        
        [DllImport("/System/Library/Frameworks/Carbon.framework/Carbon", EntryPoint = "CGEventSourceFlagsState")]
        private static extern Int64 CGEventSourceFlagsState(int state);

        [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics", EntryPoint = "CGEventSourceKeyState")]
        private static extern bool CGEventSourceKeyState(uint stateId, UInt16 keyCode);

        public static bool IsCapsLockOnOld()
        {
            IntPtr source = CGEventSourceCreate(MacKeyCodeHelper.CGEventSourceStateID.HIDSystemState);

            // Without an event source the flags can't be read, so Caps Lock is reported as off.
            if (source == IntPtr.Zero)
            {
                return false;
            }

            try
            {
                ulong flags = CGEventSourceFlagsState(MacKeyCodeHelper.CGEventSourceStateID.HIDSystemState);

                bool capsLockIsOn = (flags & CGEventFlagMaskAlphaShift) != 0;

                return capsLockIsOn;
            }
            finally
            {
                // The source is released even when reading the flags throws.
                CFRelease(source);
            }
        }


        public static bool IsCapsLockOn()
        {
            // Queries the combined-session flags (state 0) directly, without creating an event
            // source to release.
            return (CGEventSourceFlagsState(0) & CGEventFlagMaskAlphaShift) != 0;
        }

        public static bool IsShiftKeyPressed()
        {
            bool leftShiftPressed = CGEventSourceKeyState(0, MacKeyCodeHelper.kVK_Shift);
            bool rightShiftPressed = CGEventSourceKeyState(0, MacKeyCodeHelper.kVK_RightShift);

            return leftShiftPressed || rightShiftPressed;
        }

        /// <summary>
        /// True posts a key down and false posts a key up; both the event and its source are
        /// released after posting.
        /// </summary>
        public static void DOShiftKeyDownUp(bool downUp)
        {
            IntPtr source = CGEventSourceCreate(MacKeyCodeHelper.CGEventSourceStateID.HIDSystemState);

            IntPtr shiftEvent = CGEventCreateKeyboardEvent(source, MacKeyCodeHelper.kVK_Shift, downUp);
            CGEventPost(MacKeyMouseSimulator.CGEventTapLocation.HIDSystemEventTap, shiftEvent);
            CFRelease(shiftEvent);
            CFRelease(source);
        }


        /// <summary>
        /// The key argument is not used. Key down gives no flag; key up gives Shift when Caps Lock
        /// is off and AlphaShift when it is on.
        /// </summary>
        public static uint GetSendKeyFlagByKey(string key, bool isUp)
        {
            uint currentModifiers = 0;

            bool capslockOn = IsCapsLockOn();

            if (!isUp)
            {
                currentModifiers = 0;
            }
            else if (!capslockOn)
            {
                currentModifiers = (uint)CGEventFlags.kCGEventFlagMaskShift;
            }
            else
            {
                currentModifiers = (uint)CGEventFlags.kCGEventFlagMaskAlphaShift;
            }

            return currentModifiers;
        }
    }
}
