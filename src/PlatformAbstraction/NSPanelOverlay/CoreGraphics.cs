using System.Runtime.InteropServices;

namespace PlatformAbstraction.NSPanelOverlay
{
	static class CoreGraphics
	{
		/// <summary>
		/// Key for CGWindowLevelForKey that yields the highest window level.
		/// </summary>
		public const int kCGMaximumWindowLevelKey=14;

		[DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics")]
		public static extern int CGWindowLevelForKey (int key);
	}
}
