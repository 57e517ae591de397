using Avalonia.Media.Imaging;
using System.Collections.Generic;

namespace PlatformAbstraction
{
    /// <summary>
    /// File and folder icons, the user's profile folder and folder access; each platform layer
    /// derives from it.
    /// </summary>
    public abstract class FilesIcon
    {
        public abstract Bitmap GetDriveIcon(string path);
        public abstract Bitmap GetFileIcon(string path, bool small = true);
        public abstract Bitmap GetFolderIcon();
        public abstract Bitmap GetFolderIcon(string path);
        public abstract string GetWindowsUserProfile();
        public abstract void RequestDirectoryAccessAsync(string path);
        public abstract void StopAllAccess();
        public abstract IReadOnlyList<string> RestoreAllAccesses();
        public abstract bool HasDirectoryAccess(string path);
        public abstract void DeleteToRecycleBin(string path);
    }
}
