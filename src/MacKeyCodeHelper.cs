namespace PlatformAbstraction.Mac
{
    /// <summary>
    /// Event source states and virtual key codes; values as in CGEventTypes.h and Carbon's Events.h.
    /// </summary>
    public static class MacKeyCodeHelper
    {
        public const ushort kVK_Shift = 0x38;
        public const ushort kVK_RightShift = 0x3C;

        public enum CGEventSourceStateID : int
        {
            HIDSystemState = 1
        }
    }
}
