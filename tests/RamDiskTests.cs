/*
 * Checks the RAM disk operations against the shared host: driver loading, formatting followed by
 * listing and removal, refusal of a plain folder, and the removal broadcast.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace TalnoZa.Tests
{
    /// <summary>
    /// These mount and unmount, so they run as root.
    /// </summary>
    [Collection("service")]
    public class RamDiskTests : ServiceTest
    {
        public RamDiskTests(ServiceFixture fixture) : base(fixture)
        {
        }

        [Fact]
        public void LoadDriver()
        {
            Assert.True(client.loadDriver(Token));
        }

        [Fact]
        public void FormattedDriveIsListedUntilRemoved()
        {
            // The drive is expected to be listed under the ramdisks folder that the fixture hands
            // to the service through RAMDISK_ROOT.
            string mountPoint = Path.Combine(fixture.Temp, "ramdisks", "R");
            Assert.True(client.formatDalrovex('R', "Ram", Token));
            // 16 << 20 is 16 MiB, the size the formatted drive must report.
            Assert.Equal(16 << 20, client.getAllRamDisks(Token).Single((drive) => drive.Name == mountPoint).TotalSize);
            Assert.True(client.removeRamdisk(mountPoint, Token));
            Assert.DoesNotContain(client.getAllRamDisks(Token), (drive) => drive.Name == mountPoint);
        }

        [Fact]
        public void RemoveRamdiskRefusesAFolderThatIsNoMountPoint()
        {
            Assert.False(client.removeRamdisk(fixture.Temp, Token));
            // The text comes from LogWin32Error and is read through getLastError.
            Assert.Contains("DeleteVolumeMountPoint", client.getLastError());
        }

        [Fact]
        public void MessageDriveRemovedIsBroadcast()
        {
            Assert.True(client.MessageDriveRemoved('R', Token) > 0);
        }
    }
}
