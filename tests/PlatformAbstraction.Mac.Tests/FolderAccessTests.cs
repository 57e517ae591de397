using System;
using System.IO;
using Xunit;

namespace PlatformAbstraction.Mac.Tests
{
    public class FolderAccessTests
    {
        private readonly MacFilesIcon filesIcon = new MacFilesIcon();

        [Fact]
        public void HasDirectoryAccess_IsTrueForAReadableFolderAndFalseForAMissingOne()
        {
            // A fresh, empty folder, so Directory.Delete can remove it without recursion.
            string folder = Directory.CreateTempSubdirectory().FullName;
            try
            {
                Assert.True(filesIcon.HasDirectoryAccess(folder));
                // A path inside the folder that was never created.
                Assert.False(filesIcon.HasDirectoryAccess(Path.Combine(folder, "missing")));
            }
            finally
            {
                Directory.Delete(folder);
            }
        }

        [Fact]
        public void GetWindowsUserProfile_IsHome()
        {
            Assert.Equal(Environment.GetEnvironmentVariable("HOME"), filesIcon.GetWindowsUserProfile());
        }

        [Fact]
        public void RestoreAllAccesses_OffMacOS_IsEmpty()
        {
            Assert.Empty(filesIcon.RestoreAllAccesses());
        }
    }
}
