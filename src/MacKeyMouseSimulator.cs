/// <summary>
/// CoreGraphics event types shared by the keyboard and mouse helpers; values as in CGEventTypes.h.
/// </summary>
public static class MacKeyMouseSimulator
{
    public const uint CGEventFlagMaskAlphaShift = 0x00010000;

    public struct CGPoint
    {
        public double X;
        public double Y;
    }

    public enum CGEventTapLocation : uint
    {
        HIDSystemEventTap = 0
    }

    public enum CGEventFlags : ulong
    {
        kCGEventFlagMaskAlphaShift = 0x00010000,
        kCGEventFlagMaskShift = 0x00020000
    }
}
