/*
 * Tests link creation, deletion, reverting and folder cleanup in a fresh random folder under the
 * fixture's temporary folder, so no test sees another's files. Links are told apart from copies by
 * the ReparsePoint attribute, which a symbolic link has and a copied file or folder lacks.
 */
using System.IO;
using Xunit;

namespace TalnoZa.Tests
{
    [Collection("service")]
    public class SymLinkTests : ServiceTest
    {
        private readonly string folder;

        /// <summary>
        /// Each test gets a folder holding target/a.txt, target/sub/b.txt and file.txt.
        /// </summary>
        public SymLinkTests(ServiceFixture fixture) : base(fixture)
        {
            folder = Path.Combine(fixture.Temp, Path.GetRandomFileName());
            Directory.CreateDirectory(At("target/sub"));
            File.WriteAllText(At("target/a.txt"), "a");
            File.WriteAllText(At("target/sub/b.txt"), "b");
            File.WriteAllText(At("file.txt"), "f");
        }

        private string At(string name)
        {
            return Path.Combine(folder, name);
        }

        private bool IsLink(string name)
        {
            // GetAttributes on a link reads the link itself, not its target, so the flag shows
            // whether the name is still a link.
            return (File.GetAttributes(At(name)) & FileAttributes.ReparsePoint) != 0;
        }

        [Fact]
        public void FolderLinkIsReadThrough()
        {
            // Flag 1 makes a folder link, so reading through it reaches the target's subfolders.
            Assert.True(client.createSymLink(At("link"), At("target"), 1, Token));
            Assert.Equal("b", File.ReadAllText(At("link/sub/b.txt")));
        }

        [Fact]
        public void DeletedFileLinkLeavesItsTarget()
        {
            // Flag 0 makes a file link; deleting it must leave file.txt and its content.
            Assert.True(client.createSymLink(At("link"), At("file.txt"), 0, Token));
            Assert.True(client.deleteSymlink(At("link"), false, Token));
            Assert.False(File.Exists(At("link")));
            Assert.Equal("f", File.ReadAllText(At("file.txt")));
        }

        [Fact]
        public void RevertedLinkBecomesARealCopyAndAnUnknownPathIsRefused()
        {
            Assert.True(client.createSymLink(At("link"), At("target"), 1, Token));
            Assert.True(client.revertSymlink(At("link"), true, Token));
            Assert.False(IsLink("link"));
            Assert.Equal("b", File.ReadAllText(At("link/sub/b.txt")));

            // The revert made the service forget the link, so a second revert of the same path is
            // refused and the error names the path.
            Assert.False(client.revertSymlink(At("link"), true, Token));
            Assert.Contains(At("link"), client.getLastError());
        }

        [Fact]
        public void RevertSymLinksRevertsEveryLink()
        {
            Assert.True(client.createSymLink(At("folderLink"), At("target"), 1, Token));
            Assert.True(client.createSymLink(At("fileLink"), At("file.txt"), 0, Token));
            // Each link is reverted as the kind remembered when it was created: folder or file.
            Assert.True(client.revertSymLinks(Token));
            Assert.False(IsLink("folderLink"));
            Assert.Equal("a", File.ReadAllText(At("folderLink/a.txt")));
            Assert.False(IsLink("fileLink"));
            Assert.Equal("f", File.ReadAllText(At("fileLink")));
        }

        [Fact]
        public void RemoveSyncAndSymlinkDataForgetsLinks()
        {
            Assert.True(client.createSymLink(At("link"), At("target"), 1, Token));
            client.RemoveSyncAndSymlinkData(Token);
            // No links are remembered after the clear, so revertSymLinks has nothing to do,
            // answers true, and the link stays a link.
            Assert.True(client.revertSymLinks(Token));
            Assert.True(IsLink("link"));
        }

        [Fact]
        public void CleanupFolderEmptiesTheFolderAndKeepsIt()
        {
            // folder holds target, its subfolder and file.txt; all of them are removed, but folder
            // itself remains.
            Assert.True(client.cleanupFolder(folder, Token));
            Assert.Empty(Directory.GetFileSystemEntries(folder));
        }
    }
}
