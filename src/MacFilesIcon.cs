/*
 * Supplies macOS file, folder and drive icons and folder-access handling to the platform layer by
 * sending Objective-C messages through P/Invoke to objc_msgSend, with one extern for each argument
 * shape it needs. Icon requests go through GetIconForFileType, which asks the shared NSWorkspace
 * for an NSImage, draws it into a 32x32 bitmap rep, encodes that as PNG and copies the bytes into
 * an Avalonia Bitmap. Folder access runs an open panel on the UI thread and writes one
 * security-scoped bookmark file per chosen folder under BookmarkDir. RestoreAllAccesses later
 * resolves those files, starts access and records each URL in the static ActiveUrls map, and
 * StopAllAccess ends and releases them, so it only has work after a restore.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Avalonia.Threading;
using Avalonia.Media.Imaging;
using Avalonia;

namespace PlatformAbstraction.Mac
{
    public class MacFilesIcon : FilesIcon
    {
        /// <summary>
        /// Every DllImport below binds to this runtime library, so all message sends go through the
        /// C entry points it exports.
        /// </summary>
        private const string ObjCLib = "/usr/lib/libobjc.A.dylib";
        /// <summary>
        /// Passed as the storage-type argument to representationUsingType:properties: so the bitmap
        /// rep is encoded as PNG bytes.
        /// </summary>
        private const int NSPNGFileType = 4;
        /// <summary>
        /// Evaluates to 2048; passed when creating bookmarks so they can later be resolved with a
        /// security scope by RestoreAccessFromBookmark.
        /// </summary>
        private const ulong NSURLBookmarkCreationWithSecurityScope = 1 << 11; // 1 << 11  NSURLBookmarkCreationWithSecurityScope;
        /// <summary>
        /// Evaluates to 1024; passed when resolving a saved bookmark so the resulting URL can be
        /// used with startAccessingSecurityScopedResource.
        /// </summary>
        private const ulong NSURLBookmarkResolutionWithSecurityScope = 1 << 10; // 1 << 10  NSURLBookmarkResolutionWithSecurityScope

        /// <summary>
        /// SaveBookmark writes one .bookmark file per folder here and RestoreAllAccesses reads
        /// every such file back; RequestFolderAccessAsync creates the directory when it is missing.
        /// </summary>
        private static readonly string BookmarkDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WellaNo Team Anywhere", "Bookmarks");
        /// <summary>
        /// Maps a resolved folder path to an NSURL that has had access started and has been
        /// retained; shared by every instance because it is static, and emptied only by
        /// StopAllAccess.
        /// </summary>
        private static readonly Dictionary<string, IntPtr> ActiveUrls = new Dictionary<string, IntPtr>();

        /// <summary>
        /// Sequential layout with two doubles matches the native point struct, so it can be
        /// embedded in NSRect and passed by value to objc_msgSend.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct NSPoint
        {
            public double x;
            public double y;
            public NSPoint(double x, double y)
            {
                this.x = x;
                this.y = y;
            }
        }

        /// <summary>
        /// Two doubles in declaration order, matching the native size struct that follows the
        /// origin inside NSRect.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct NSSize
        {
            public double width;
            public double height;

            public NSSize(double w, double h)
            {
                width = w;
                height = h;
            }
        }

        /// <summary>
        /// Origin then size gives four doubles in the order the native rect expects when
        /// drawInRect: receives it by value.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct NSRect
        {
            public NSPoint origin;
            public NSSize size;

            public NSRect(double x, double y, double w, double h)
            {
                origin = new NSPoint(x, y);
                size = new NSSize(w, h);
            }
        }
        // --- 1. 导入 Objective-C 运行时 ---
        [DllImport(ObjCLib, EntryPoint = "objc_getClass")]
        private static extern IntPtr objc_getClass(string name);

        /// <summary>
        /// Returns the selector for a method name; every message send in this class looks its
        /// selector up by string through this call.
        /// </summary>
        [DllImport(ObjCLib, EntryPoint = "sel_registerName")]
        private static extern IntPtr sel_registerName(string name);

        /// <summary>
        /// objc_msgSend is one C function, so each extern here gives it a different C# signature
        /// and the marshaller passes exactly the argument types that selector expects.
        /// </summary>
        [DllImport(ObjCLib, EntryPoint = "objc_msgSend")]
        private static extern IntPtr objc_msgSend_IntPtr(IntPtr receiver, IntPtr selector);

        [DllImport(ObjCLib, EntryPoint = "objc_msgSend")]
        private static extern IntPtr objc_msgSend_IntPtr_IntPtr(IntPtr receiver, IntPtr selector, IntPtr arg1);

        [DllImport(ObjCLib, EntryPoint = "objc_msgSend")]
        private static extern IntPtr objc_msgSend_IntPtr_IntPtr_IntPtr(IntPtr receiver, IntPtr selector, IntPtr arg1, IntPtr arg2);

        /// <summary>
        /// Declared with a pointer-sized return so NSInteger and NSUInteger results such as length,
        /// count and runModal can be read as numbers.
        /// </summary>
        [DllImport(ObjCLib, EntryPoint = "objc_msgSend")]
        private static extern IntPtr objc_msgSend_nint(IntPtr receiver, IntPtr selector);

        /// <summary>
        /// The I1 return marshalling reads the native one-byte BOOL; this overload takes one object
        /// argument.
        /// </summary>
        [DllImport(ObjCLib, EntryPoint = "objc_msgSend")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool objc_msgSend_bool(IntPtr receiver, IntPtr selector, IntPtr arg1);

        [DllImport(ObjCLib, EntryPoint = "objc_msgSend")]
        private static extern IntPtr objc_msgSend(IntPtr receiver, IntPtr selector);

        [DllImport(ObjCLib, EntryPoint = "objc_msgSend")]
        private static extern void objc_msgSend_Void_NSRect(IntPtr receiver, IntPtr selector, NSRect rect);

        [DllImport(ObjCLib, EntryPoint = "objc_msgSend")]
        private static extern void objc_msgSend_Void_IntPtr(IntPtr receiver, IntPtr selector, IntPtr arg1);

        /// <summary>
        /// Parameter order mirrors the long initWithBitmapDataPlanes selector, and nint keeps each
        /// integer argument pointer-sized as the native method expects.
        /// </summary>
        [DllImport(ObjCLib, EntryPoint = "objc_msgSend")]
        internal static extern IntPtr objc_msgSend_InitBitmapImageRep(
            IntPtr receiver, IntPtr selector,
            IntPtr planes, nint width, nint height, nint bitsPerSample, nint samplesPerPixel,
            nint hasAlpha, nint isPlanar, IntPtr colorSpaceName, nint bitmapFormat,
            nint bytesPerRow, nint bitsPerPixel
        );

        [DllImport(ObjCLib, EntryPoint = "objc_msgSend")]
        internal static extern IntPtr objc_msgSend_IntPtr_IntPtr_IntPtr_IntPtr(IntPtr receiver, IntPtr selector, IntPtr arg1, IntPtr arg2, IntPtr arg3);

        /// <summary>
        /// Receiver-and-selector form with a boolean result, used for
        /// startAccessingSecurityScopedResource.
        /// </summary>
        [DllImport(ObjCLib, EntryPoint = "objc_msgSend")]
        private static extern bool objc_msgSend_bool(IntPtr receiver, IntPtr selector);

        /// <summary>
        /// The ulong is the second argument, matching the options slot of
        /// URLByResolvingBookmarkData:options:relativeToURL:bookmarkDataIsStale:error:.
        /// </summary>
        [DllImport(ObjCLib, EntryPoint = "objc_msgSend")]
        private static extern IntPtr objc_msgSend_IntPtr_IntPtr_IntPtr_IntPtr_IntPtr_ulong(IntPtr receiver, IntPtr selector, IntPtr arg1, ulong arg2, IntPtr arg3, IntPtr arg4, IntPtr arg5);

        [DllImport(ObjCLib, EntryPoint = "objc_msgSend")]
        private static extern void objc_msgSend_void(IntPtr receiver, IntPtr selector);

        /// <summary>
        /// Shape for bookmarkDataWithOptions:includingResourceValuesForKeys:relativeToURL:error:,
        /// where the options come first.
        /// </summary>
        [DllImport(ObjCLib, EntryPoint = "objc_msgSend")]
        private static extern IntPtr objc_msgSend_IntPtr_ulong_IntPtr_IntPtr_IntPtr(IntPtr receiver, IntPtr selector, ulong options, IntPtr includingResourceValuesForKeys, IntPtr relativeToUrl, IntPtr error);

        /// <summary>
        /// RestoreAccessFromBookmark retains each tracked URL with this, and StopAllAccess balances
        /// it with objc_release.
        /// </summary>
        [DllImport(ObjCLib, EntryPoint = "objc_retain")]
        private static extern IntPtr objc_retain(IntPtr obj);

        [DllImport(ObjCLib, EntryPoint = "objc_release")]
        private static extern void objc_release(IntPtr obj);

        /// <summary>
        /// Sends a single boolean argument; used for the open panel's setter selectors.
        /// </summary>
        [DllImport(ObjCLib, EntryPoint = "objc_msgSend")]
        private static extern void objc_msgSend_Bool(
            IntPtr receiver,
            IntPtr selector,
            bool arg1
        );

        /// <summary>
        /// Overload of the no-argument name that takes one object argument; the two are told apart
        /// by their parameter count.
        /// </summary>
        [DllImport(ObjCLib, EntryPoint = "objc_msgSend")]
        private static extern IntPtr objc_msgSend_IntPtr(
            IntPtr receiver,
            IntPtr selector,
            IntPtr arg1
        );

        [DllImport(ObjCLib, EntryPoint = "objc_msgSend")]
        private static extern IntPtr objc_msgSend_IntPtr_IntPtr_IntPtr(
            IntPtr receiver,
            IntPtr selector,
            IntPtr arg1,
            IntPtr arg2,
            IntPtr arg3
        );
        /// <summary>
        /// The path is ignored; every drive gets the generic volume icon by its type identifier.
        /// </summary>
        public override Bitmap GetDriveIcon(string path)
        {
            return GetIconForFileType("public.volume");
        }

        /// <summary>
        /// The whole path is handed to iconForFileType:, and small is ignored, so the result is
        /// 32x32 or null either way.
        /// </summary>
        public override Bitmap GetFileIcon(string path, bool small = true)
        {
            return GetIconForFileType(path);
        }

        /// <summary>
        /// Both folder overloads return the generic folder icon by type identifier and never look
        /// at a specific folder.
        /// </summary>
        public override Bitmap GetFolderIcon()
        {
            return GetIconForFileType("public.folder");
        }

        public override Bitmap GetFolderIcon(string path)
        {
            return GetIconForFileType("public.folder");
        }

        /// <summary>
        /// Copies the string into an unmanaged buffer, builds an NSString from it and frees the
        /// buffer in finally whether or not the send throws; a null string gives IntPtr.Zero so
        /// callers can skip the send.
        /// </summary>
        private static IntPtr NSStringFrom(string s)
        {
            if (s == null) return IntPtr.Zero;
            var nsstring = objc_getClass("NSString");
            var stringWithUTF8String = sel_registerName("stringWithUTF8String:");
            var m = Marshal.StringToHGlobalAnsi(s);
            try
            {
                return objc_msgSend_IntPtr_IntPtr(nsstring, stringWithUTF8String, m);
            }
            finally { Marshal.FreeHGlobal(m); }
        }

        // Get icon for a file type
        public static Bitmap GetIconForFileType(string fileType)
        {
            // Null, empty, or whitespace input gives null with no call to AppKit.
            if (string.IsNullOrWhiteSpace(fileType))
                return null;

            // Any exception from the interop steps below is logged and turned into a null result.
            try
            {
                // Strip a leading '.'
                if (fileType.StartsWith(".")) fileType = fileType.Substring(1);

                var ws = objc_getClass("NSWorkspace");
                var sshared = sel_registerName("sharedWorkspace");
                // sharedWorkspace returns the single workspace object that answers the icon query.
                var shared = objc_msgSend_IntPtr(ws, sshared);

                // use NSWorkspace.iconForFileType for an extension or a type identifier
                var siconType = sel_registerName("iconForFileType:");
                var nsType = NSStringFrom(fileType);
                if (nsType == IntPtr.Zero) return null;

                // Returns an NSImage for the extension or type identifier; a zero pointer ends the
                // call with null.
                var nsImage = objc_msgSend_IntPtr_IntPtr(shared, siconType, nsType);
                if (nsImage == IntPtr.Zero) return null;

                // Every icon from this path is rendered at a fixed 32x32.
                return BitmapFromNSImageScaledSafe(nsImage, 32, 32);
            }
            catch (Exception e)
            {
                Console.WriteLine("MacIconHelper.GetIconForFileType error: " + e);
                return null;
            }
        }

        // Scale NSImage to width x height and return Avalonia Bitmap
        public static Bitmap BitmapFromNSImageScaledSafe(IntPtr nsImage, int width, int height)
        {
            // A zero image pointer gives null before any AppKit call.
            if (nsImage == IntPtr.Zero) return null;
            try
            {
                // Create NSBitmapImageRep for target size
                var clsBitmapRep = objc_getClass("NSBitmapImageRep");
                var sAlloc = sel_registerName("alloc");
                // Alloc and init happen in one expression below, so the allocated rep is passed
                // straight in as the receiver of this initializer.
                var sInitForDraw = sel_registerName("initWithBitmapDataPlanes:pixelsWide:pixelsHigh:bitsPerSample:samplesPerPixel:hasAlpha:isPlanar:colorSpaceName:bitmapFormat:bytesPerRow:bitsPerPixel:");

                var colorSpace = NSStringFrom("NSCalibratedRGBColorSpace");
                // Null planes let the rep own its pixel buffer; 8 bits per sample with 4 samples
                // and hasAlpha 1 give RGBA, isPlanar 0 interleaves them, and zero row and pixel
                // sizes leave them to be derived, e.g. 32 pixels times 4 bytes is 128 bytes per
                // row.
                var rep = objc_msgSend_InitBitmapImageRep(
                    objc_msgSend_IntPtr(clsBitmapRep, sAlloc), sInitForDraw,
                    IntPtr.Zero, width, height, 8, 4, 1, 0, colorSpace, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
                // A failed init yields zero, and the method returns null before any drawing.
                if (rep == IntPtr.Zero) return null;

                // Draw NSImage into bitmap
                var clsNSGraphicsContext = objc_getClass("NSGraphicsContext");
                var sGraphicsContextWithBitmap = sel_registerName("graphicsContextWithBitmapImageRep:");
                // The context draws into the rep's own pixel buffer, so anything drawn while it is
                // current lands in the bitmap.
                var ctx = objc_msgSend_IntPtr_IntPtr(clsNSGraphicsContext, sGraphicsContextWithBitmap, rep);

                var sSetCurrent = sel_registerName("setCurrentContext:");
                // Making the bitmap context current is required; without it drawInRect: would
                // target whatever context was current before.
                objc_msgSend_Void_IntPtr(clsNSGraphicsContext, sSetCurrent, ctx);

                // drawInRect:
                var sDrawInRect = sel_registerName("drawInRect:");
                // The rect spans the whole bitmap, so the image is scaled to fill it, e.g. 0,0 to
                // 32,32.
                var rect = new NSRect(0, 0, width, height);
                objc_msgSend_Void_NSRect(nsImage, sDrawInRect, rect);

                // Reset current context
                objc_msgSend_Void_IntPtr(clsNSGraphicsContext, sSetCurrent, IntPtr.Zero);

                // Convert bitmap to PNG
                var sRepresentation = sel_registerName("representationUsingType:properties:");
                // NSPNGFileType converts implicitly to IntPtr for the storage-type slot, and nil
                // properties use the encoder defaults.
                var pngData = objc_msgSend_IntPtr_IntPtr_IntPtr(rep, sRepresentation, NSPNGFileType, IntPtr.Zero);

                // The PNG bytes are copied into managed memory before the rep is released on the
                // next line.
                var bitmap = BitmapFromNSData(pngData);
                // The rep came from alloc, so this call releases it once the PNG data has been
                // read.
                objc_release(rep);
                return bitmap;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"BitmapFromNSImageScaledSafe error: {ex}");
                return null;
            }
        }

        // Helper: NSData -> Avalonia Bitmap
        private static Bitmap BitmapFromNSData(IntPtr nsData)
        {
            // Null data or a zero or negative length gives null, so the Bitmap constructor only
            // ever sees a non-empty buffer.
            if (nsData == IntPtr.Zero) return null;

            var sBytes = sel_registerName("bytes");
            var sLength = sel_registerName("length");

            var bytesPtr = objc_msgSend_IntPtr(nsData, sBytes);
            var length = objc_msgSend_nint(nsData, sLength);

            if (bytesPtr == IntPtr.Zero || length <= 0) return null;

            // Copy bytes into managed array
            byte[] managedBytes = new byte[(int)length];
            // The bytes pointer belongs to the NSData, so it is copied into a managed array before
            // the Bitmap decodes it.
            Marshal.Copy(bytesPtr, managedBytes, 0, (int)length);

            // Avalonia Bitmap
            using var ms = new MemoryStream(managedBytes);
            // The Bitmap is decoded from the stream during construction, so disposing the stream
            // on return is fine.
            return new Bitmap(ms);
        }

        /// <summary>
        /// Converts an NSImage at its own size: TIFFRepresentation, then an NSBitmapImageRep built
        /// from that data, then PNG bytes, then an Avalonia Bitmap. A zero result at any step, or
        /// an exception around a send or the decode, gives null.
        /// </summary>
        public static Bitmap BitmapFromNSImage(IntPtr nsImage)
        {
            if (nsImage == IntPtr.Zero)
                return null;

            var sel = sel_registerName("TIFFRepresentation");
            IntPtr tiffData = IntPtr.Zero;

            try
            {
                tiffData = objc_msgSend_IntPtr(nsImage, sel);
            }
            catch
            {
                return null;
            }

            if (tiffData == IntPtr.Zero)
                return null;

            var cls = objc_getClass("NSBitmapImageRep");
            var selImageRepWithData = sel_registerName("imageRepWithData:");

            // imageRepWithData: parses the TIFF data; zero means it could not, and the method
            // returns null.
            var rep = objc_msgSend_IntPtr_IntPtr(cls, selImageRepWithData, tiffData);
            if (rep == IntPtr.Zero)
                return null;

            // Convert to PNG NSData
            var selPng = sel_registerName("representationUsingType:properties:");
            var pngData = objc_msgSend_IntPtr_IntPtr_IntPtr(rep, selPng, NSPNGFileType, IntPtr.Zero);

            var sBytes = sel_registerName("bytes");
            var sLength = sel_registerName("length");

            IntPtr bytesPtr;
            IntPtr length;

            try
            {
                bytesPtr = objc_msgSend_IntPtr(pngData, sBytes);
                length = objc_msgSend_nint(pngData, sLength);
            }
            catch
            {
                return null;
            }

            if (bytesPtr == IntPtr.Zero || length <= 0)
                return null;

            // Copied for the same reason as in BitmapFromNSData: the pointer is owned by the
            // NSData.
            byte[] managedBytes = new byte[(int)length];
            Marshal.Copy(bytesPtr, managedBytes, 0, (int)length);

            try
            {
                using var ms = new MemoryStream(managedBytes);
                // Decoding failures are caught below so a bad image gives null instead of an
                // exception.
                return new Bitmap(ms);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Returns HOME when it is set and names an existing directory, otherwise the runtime's
        /// user profile folder, which is also the result if anything throws.
        /// </summary>
        public override string GetWindowsUserProfile()
        {
            try
            {
                // Most reliable on macOS
                string home = Environment.GetEnvironmentVariable("HOME");
                if (!string.IsNullOrEmpty(home) && Directory.Exists(home))
                    return home;

                // Fallback
                return Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            }
            catch
            {
                return Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            }
        }

        public override void RequestDirectoryAccessAsync(string path)
        {
            // The returned task is not awaited, so this returns before the user answers the panel.
            RequestFolderAccessAsync(path, "WellaNo Team Anywhere is requesting access to the following folder. Please approve.");
        }

        /// <summary>
        /// Completes with the chosen folder paths, with null when the panel cannot be created, the
        /// user cancels or no URLs come back, or with a fault if the posted work throws; off macOS
        /// it completes at once with null.
        /// </summary>
        public Task<string[]> RequestFolderAccessAsync(string path, string prompt = "WellaNo Team Anywhere is requesting access to the following folder. Please approve.")
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                return Task.FromResult<string[]>(null);

            // The directory is created before the panel runs so SaveBookmark can write into it for
            // each chosen folder.
            if (!Directory.Exists(BookmarkDir))
                Directory.CreateDirectory(BookmarkDir);

            // Continuations run asynchronously, so code awaiting the task does not run inline
            // inside the posted UI callback while the panel code is still on the stack.
            var tcs = new TaskCompletionSource<string[]>(TaskCreationOptions.RunContinuationsAsynchronously);

            // The panel is built and shown inside a Post to the Avalonia UI thread, and the task
            // completes from there.
            Dispatcher.UIThread.Post(() =>
            {
                try
                {
                    var cls = objc_getClass("NSOpenPanel");
                    var sel = sel_registerName("openPanel");
                    var panel = objc_msgSend_IntPtr(cls, sel);
                    if (panel == IntPtr.Zero)
                    {
                        tcs.SetResult(null);
                        return;
                    }

                    // Configure panel
                    objc_msgSend_Bool(panel, sel_registerName("setCanChooseDirectories:"), true);
                    objc_msgSend_Bool(panel, sel_registerName("setCanChooseFiles:"), false);
                    // With files off and multiple selection off, the user can pick exactly one
                    // directory.
                    objc_msgSend_Bool(panel, sel_registerName("setAllowsMultipleSelection:"), false);

                    // Set prompt message
                    if (!string.IsNullOrEmpty(prompt))
                    {
                        var promptStr = NSStringFrom(prompt);
                        if (promptStr != IntPtr.Zero)
                        {
                            objc_msgSend_IntPtr_IntPtr(panel,
                                sel_registerName("setMessage:"),
                                promptStr);
                        }
                    }

                    // Set initial directory, if requested
                    if (!string.IsNullOrEmpty(path))
                    {
                        // A non-empty path only sets where the panel starts browsing; it does not
                        // limit what the user can choose.
                        var nsPath = NSStringFrom(path);
                        var nsUrlClass = objc_getClass("NSURL");
                        var fileUrlSel = sel_registerName("fileURLWithPath:");
                        var url = objc_msgSend_IntPtr_IntPtr(nsUrlClass, fileUrlSel, nsPath);
                        if (url != IntPtr.Zero)
                        {
                            objc_msgSend_IntPtr_IntPtr(panel, sel_registerName("setDirectoryURL:"), url);
                        }
                    }

                    var selRunModal = sel_registerName("runModal");  // Run modal
                    // runModal blocks this UI callback until the panel is dismissed, then returns
                    // the button response.
                    var response = objc_msgSend_nint(panel, selRunModal);

                    // Only the OK response reads URLs; any other response falls through to the
                    // null result.
                    const nint NSModalResponseOK = 1;
                    if (response == NSModalResponseOK)
                    {
                        // Get URLs
                        var selURLs = sel_registerName("URLs");
                        var urlsArray = objc_msgSend_IntPtr(panel, selURLs); // NSArray<NSURL*>

                        if (urlsArray != IntPtr.Zero)
                        {
                            // count
                            var selCount = sel_registerName("count");
                            var count = objc_msgSend_nint(urlsArray, selCount);

                            // objectAtIndex:
                            var selObjectAtIndex = sel_registerName("objectAtIndex:");
                            var selPath = sel_registerName("path");

                            // Math.Max keeps the array length non-negative, and slots line up
                            // one-to-one with the panel's URLs.
                            var selectedPaths = new string[Math.Max((int)count, 0)];

                            for (nint i = 0; i < count; i++)
                            {
                                // nint -> IntPtr
                                var indexPtr = new IntPtr(i);
                                var url = objc_msgSend_IntPtr_IntPtr(urlsArray, selObjectAtIndex, indexPtr);
                                if (url == IntPtr.Zero)
                                {
                                    // An empty string keeps the result index aligned with the URL
                                    // index when a URL is missing.
                                    selectedPaths[(int)i] = string.Empty;
                                    continue;
                                }
                                var pathPtr = objc_msgSend_IntPtr(url, selPath);
                                var selectedPath = StringFromNSString(pathPtr);

                                if (!string.IsNullOrEmpty(selectedPath))
                                {
                                    // A bookmark is written for each chosen path before the task
                                    // completes, so a later RestoreAllAccesses can find it.
                                    SaveBookmark(selectedPath);

                                    // On macOS 26 or later, consenting permission to UserName (root) folder will grant permission to user Desktop, Documents and Downloads folders
                                    if (IsMacOSVersionAtLeast(26))
                                        SaveDesktopAndDocuments(selectedPath);
                                }

                                // A path that could not be read is stored as an empty string, so
                                // the array never holds null entries.
                                selectedPaths[(int)i] = selectedPath ?? string.Empty;
                            }

                            tcs.SetResult(selectedPaths);
                            return;
                        }
                    }

                    // User cancelled or no URLs
                    tcs.SetResult(null);
                }
                catch (Exception ex)
                {
                    // Any failure inside the posted work is stored on the completion source
                    // instead of being raised on the UI thread, and the caller sees it there.
                    tcs.SetException(ex);
                }
            });
            // The task is returned before the posted work runs and completes only once the panel
            // has closed.
            return tcs.Task;
        }

        /// <summary>
        /// Keeps the first two components of the user profile path: "/Users/name/x" splits into "",
        /// "Users", "name", "x" and is rebuilt as "/Users/name". Only when the chosen path equals
        /// that folder exactly are bookmarks saved for Desktop, Documents, Downloads and
        /// Music/Music.
        /// </summary>
        public void SaveDesktopAndDocuments(string path)
        {
            string UserProfile = GetWindowsUserProfile();
            var parts = UserProfile.Split('/');
            UserProfile = "/" + parts[1] + "/" + parts[2];
            if (path == UserProfile)
            {
                SaveBookmark(UserProfile + "/Desktop");
                SaveBookmark(UserProfile + "/Documents");
                SaveBookmark(UserProfile + "/Downloads");
                SaveBookmark(UserProfile + "/Music/Music");
            }
        }

        // -------------------------
        // Helper: compare major version
        // -------------------------
        private bool IsMacOSVersionAtLeast(int major)
        {
            // Compares only the major number of the OS version the runtime reports; minor and
            // build numbers are ignored.
            var ver = Environment.OSVersion.Version;
            return ver.Major >= major;
        }

        /// <summary>
        /// Each URL in ActiveUrls had startAccessingSecurityScopedResource succeed on it, so this
        /// is the matching stop call, and it lets go of the URL that RestoreAccessFromBookmark
        /// retained. A failure is logged, and the entry is still removed by the Clear below.
        /// </summary>
        public override void StopAllAccess()
        {
            foreach (var kv in ActiveUrls)
            {
                if (kv.Value != IntPtr.Zero)
                {
                    try
                    {
                        // Access is stopped before the release because the release may free the
                        // URL object.
                        var sel = sel_registerName("stopAccessingSecurityScopedResource");
                        objc_msgSend_void(kv.Value, sel);
                        objc_release(kv.Value);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"StopAccess crash avoided for {kv.Key}: {ex.Message}");
                    }
                }
            }
            // Entries are cleared even where the stop call threw, so a URL is never stopped twice
            // through this map.
            ActiveUrls.Clear();
        }

        public override IReadOnlyList<string> RestoreAllAccesses()
        {
            // A missing bookmark directory means nothing was ever saved, so an empty list is
            // returned without touching AppKit.
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.OSX) || !Directory.Exists(BookmarkDir))
                return Array.Empty<string>();

            List<string> restoredPaths = new List<string>();
            // Each bookmark file is resolved on its own; files that fail to resolve or start
            // access add nothing, and the list holds only paths now being accessed.
            foreach (var file in Directory.GetFiles(BookmarkDir, "*.bookmark"))
            {
                string rp = RestoreAccessFromBookmark(file);
                if (rp!=null)
                    restoredPaths.Add(rp);
            }
            return restoredPaths;
        }

        // -------------------------
        // Internal helpers
        // -------------------------
        private static string? RestoreAccessFromBookmark(string file)
        {
            try
            {
                // The file bytes are wrapped in an NSData so the resolve call can read the
                // bookmark.
                var nsData = NSDataFromBytes(File.ReadAllBytes(file));

                var nsUrl = objc_getClass("NSURL");
                var sResolve = sel_registerName("URLByResolvingBookmarkData:options:relativeToURL:bookmarkDataIsStale:error:");
                // The relative URL, the stale flag and the error slot are all nil, so a stale
                // bookmark or the reason for a failure is not reported here.
                var urlPtr = objc_msgSend_IntPtr_IntPtr_IntPtr_IntPtr_IntPtr_ulong(nsUrl, sResolve, nsData, NSURLBookmarkResolutionWithSecurityScope, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);

                if (urlPtr == IntPtr.Zero)
                    return null;

                var sStart = sel_registerName("startAccessingSecurityScopedResource");
                // Access must start successfully before the URL is tracked; on failure nothing is
                // retained or recorded.
                if (!objc_msgSend_bool(urlPtr, sStart))
                    return null;

                var sPath = sel_registerName("path");
                var pathPtr = objc_msgSend_IntPtr(urlPtr, sPath);
                string path = StringFromNSString(pathPtr);
                // The resolved URL is autoreleased, so it is retained while it is tracked.
                if (path!=null)
                    ActiveUrls[path] = objc_retain(urlPtr);
                // The resolved path, or null when it could not be read, is what RestoreAllAccesses
                // collects.
                return path;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Writes the bookmark under a name made from the path's UTF-8 Base64 with '/' swapped for
        /// '_', since '/' cannot appear in a file name; "/tmp" becomes "L3RtcA==.bookmark", and
        /// saving the same path again overwrites it.
        /// </summary>
        private static void SaveBookmark(string path)
        {
            var nsUrl = objc_getClass("NSURL");
            var nsPath = NSStringFrom(path);
            var sFileURL = sel_registerName("fileURLWithPath:");
            var url = objc_msgSend_IntPtr_IntPtr(nsUrl, sFileURL, nsPath);

            if (url == IntPtr.Zero)
                return;

            var sBookmark = sel_registerName("bookmarkDataWithOptions:includingResourceValuesForKeys:relativeToURL:error:");
            var nsData = objc_msgSend_IntPtr_ulong_IntPtr_IntPtr_IntPtr(url, sBookmark, NSURLBookmarkCreationWithSecurityScope, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);

            if (nsData == IntPtr.Zero)
                return;

            var bytes = NSDataToBytes(nsData);
            var base64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(path)).Replace("/", "_");

            // BookmarkDir must already exist for this write; RequestFolderAccessAsync creates it
            // before the panel runs.
            File.WriteAllBytes(Path.Combine(BookmarkDir, base64 + ".bookmark"), bytes);
        }

        /// <summary>
        /// Returns an empty array for zero length or a null bytes pointer; otherwise the bytes are
        /// copied out of the NSData into managed memory.
        /// </summary>
        private static byte[] NSDataToBytes(nint nsData)
        {
            var selLength = sel_registerName("length");
            var selBytes = sel_registerName("bytes");

            var length = objc_msgSend_nint(nsData, selLength);
            var ptr = objc_msgSend_IntPtr(nsData, selBytes);

            if (length <= 0 || ptr == IntPtr.Zero)
                return Array.Empty<byte>();

            byte[] buffer = new byte[length];
            Marshal.Copy(ptr, buffer, 0, (int)length);
            return buffer;
        }

        /// <summary>
        /// The managed array is pinned only for the dataWithBytes:length: call, which copies the
        /// bytes into the new NSData, so the handle can be freed straight after.
        /// </summary>
        private static IntPtr NSDataFromBytes(byte[] data)
        {
            var nsData = objc_getClass("NSData");
            var sel = sel_registerName("dataWithBytes:length:");

            var gchandle = GCHandle.Alloc(data, GCHandleType.Pinned);
            // data.Length is converted to a pointer-sized integer for the length slot, and the
            // trailing zero argument fills the extra parameter of this shape.
            var ptr = objc_msgSend_IntPtr_IntPtr_IntPtr_IntPtr(nsData, sel, gchandle.AddrOfPinnedObject(), data.Length, IntPtr.Zero);
            gchandle.Free();
            return ptr;
        }

        /// <summary>
        /// The UTF8String buffer belongs to the NSString, so it is copied into a managed string
        /// before returning; a zero object or buffer gives null.
        /// </summary>
        private static string StringFromNSString(IntPtr nsString)
        {
            if (nsString == IntPtr.Zero) return null;
            var sel = sel_registerName("UTF8String");
            var ptr = objc_msgSend_IntPtr(nsString, sel);
            if (ptr == IntPtr.Zero) return null;
            return Marshal.PtrToStringAnsi(ptr);
        }

        /// <summary>
        /// Access is probed by listing the folder's files and subfolders; any exception, such as a
        /// permission or missing-path error, gives false and the listings are discarded.
        /// </summary>
        public override bool HasDirectoryAccess(string path)
        {
            try { 
                Directory.GetFiles(path);
                Directory.GetDirectories(path); 
                return true; 
            }
            catch 
            { 
                return false; 
            }
        }

        /// <summary>
        /// Moves the item to the Trash through the default file manager; the resulting URL and the
        /// error are passed as nil and the boolean result is dropped, so the caller is not told
        /// whether it worked.
        /// </summary>
        public override void DeleteToRecycleBin(string path)
        {
            var fm = objc_getClass("NSFileManager");
            var selDefault = sel_registerName("defaultManager");
            var mgr = objc_msgSend(fm, selDefault);

            var url = CreateFileUrl(path);
            var selTrash = sel_registerName("trashItemAtURL:resultingItemURL:error:");

            objc_msgSend_IntPtr_IntPtr_IntPtr(mgr, selTrash, url, IntPtr.Zero, IntPtr.Zero);
        }

        // 创建文件 URL
        private static IntPtr CreateFileUrl(string path)
        {
            var cls = objc_getClass("NSURL");
            var sel = sel_registerName("fileURLWithPath:");
            var nsStr = CreateNSString(path);
            return objc_msgSend_IntPtr(cls, sel, nsStr);
        }

        // 创建 NSString
        private static IntPtr CreateNSString(string str)
        {
            var cls = objc_getClass("NSString");
            var sel = sel_registerName("stringWithUTF8String:");
            var utf8 = Marshal.StringToHGlobalAuto(str);
            var result = objc_msgSend_IntPtr(cls, sel, utf8);
            Marshal.FreeHGlobal(utf8);
            return result;
        }
    }
}
