/*
 * Exercises the plain operations and the sync queue through the shared client. The sync tests
 * register items whose driveDirectory does not exist, so a pass that sees an item logs an error
 * naming it. Searching the log after a recorded offset shows which items the later passes still
 * saw, and which had been removed.
 */
using System.IO;
using System.ServiceModel;
using Xunit;

namespace TalnoZa.Tests
{
    [Collection("service")]
    public class ServiceTests : ServiceTest
    {
        public ServiceTests(ServiceFixture fixture) : base(fixture)
        {
        }

        private SyncData Missing(string name)
        {
            // driveDirectory names a folder that is never created, so syncing it fails and logs
            // its path.
            return new SyncData { driveDirectory = Path.Combine(fixture.Temp, name), originalDirectory = fixture.Temp };
        }

        [Fact]
        public void WrongTokenIsRefusedChangesNothingAndIsLogged()
        {
            string link = Path.Combine(fixture.Temp, "refused");
            // A well-formed folder link request with the wrong token must create nothing on disk.
            Assert.False(client.createSymLink(link, fixture.Temp, 1, "wrong"));
            Assert.False(Directory.Exists(link));
            Assert.Contains("auth", client.getLastError());
        }

        [Fact]
        public void CheckAlive()
        {
            Assert.True(client.checkAlive());
        }

        [Fact]
        public void GetDataUsingDataContractAppendsSuffixOnlyWhenAskedAndRefusesNull()
        {
            Assert.Equal("xSuffix", client.GetDataUsingDataContract(new CompositeType { BoolValue = true, StringValue = "x" }).StringValue);
            Assert.Equal("x", client.GetDataUsingDataContract(new CompositeType { StringValue = "x" }).StringValue);
            // The null argument throws in the service and reaches the client as a fault.
            Assert.ThrowsAny<FaultException>(() => client.GetDataUsingDataContract(null));
        }

        [Fact]
        public void RegisteredItemsReachThePassUntilUnregistered()
        {
            SyncData first = Missing("first"), second = Missing("second"), third = Missing("third");
            // The log length before the step, so only errors logged after it are searched.
            int start = fixture.Log().Length;
            Assert.True(client.registerSyncData(first, Token));
            fixture.WaitForError(start, first.driveDirectory);

            start = fixture.Log().Length;
            Assert.True(client.unregisterSyncData(first, Token));
            Assert.True(client.registerSyncData(second, Token));
            // first was unregistered before second was added, so later passes must name second but
            // not first.
            Assert.False(ServiceFixture.HasError(fixture.WaitForError(start, second.driveDirectory), first.driveDirectory));

            start = fixture.Log().Length;
            Assert.True(client.unregisterAllSyncData(Token));
            Assert.True(client.registerSyncData(third, Token));
            // unregisterAllSyncData must also drop second, even though only third was registered
            // afterward.
            Assert.False(ServiceFixture.HasError(fixture.WaitForError(start, third.driveDirectory), second.driveDirectory));
            // Leaves the queue empty for the other tests that share this worker.
            Assert.True(client.unregisterAllSyncData(Token));
        }

        [Fact]
        public void StartSyncAfterStopSyncRunsAFreshWorker()
        {
            Assert.True(client.StopSync(Token));
            Assert.True(client.StartSync(Token));
            int start = fixture.Log().Length;
            Assert.True(client.registerSyncData(Missing("restarted"), Token));
            fixture.WaitForError(start, Missing("restarted").driveDirectory);
            Assert.True(client.unregisterAllSyncData(Token));
        }
    }
}
