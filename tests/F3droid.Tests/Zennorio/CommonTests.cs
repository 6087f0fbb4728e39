/*
 * Checks a FallbackFileSystem whose primary folder does not exist, so a new file lands in the
 * secondary store.
 */
using System.IO;
using Mechanical.IO.FileSystem;
using Xunit;
using Zennorio.Common;

namespace F3droid.Tests.ZennorioPart
{
    public class CommonTests
    {
        [Fact]
        public void FallbackFileSystemDeletesFromBothStores()
        {
            // the primary folder is missing, so writes fall back to the secondary one
            var primary = new DirectoryFileSystem(Path.Combine(TestProjects.NewTempDir(), "unmounted"), escapeNames: true);
            var fs = new FallbackFileSystem(primary, new DirectoryFileSystem(TestProjects.NewTempDir(), escapeNames: true));
            using (var writer = fs.CreateNewText("notes", overwriteIfExists: false))
                writer.Write("oak");
            Assert.Equal(new[] { "notes" }, fs.GetFileNames());

            // The delete throws an IOException on the missing primary store, yet the file is still
            // removed from the listing.
            Assert.ThrowsAny<IOException>(() => fs.DeleteFile("notes"));
            Assert.Empty(fs.GetFileNames());
        }
    }
}
