/*
 * Starts one service host for every test in the "service" collection and gives the tests a client
 * channel, a shared temporary folder, and helpers that read the log the service writes beside the
 * binaries. PATH and RAMDISK_ROOT are set before Program.Start, so the host and the programs it
 * starts see them. Dispose stops the worker, closes the host and deletes the folder.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using Xunit;

namespace TalnoZa.Tests
{
    /// <summary>
    /// One host for all tests, opened as Program opens it, with stubs/ on PATH and RAM disks under
    /// a temporary folder.
    /// </summary>
    public sealed class ServiceFixture : IDisposable
    {
        /// <summary>
        /// A fresh name for each run, so runs share no files.
        /// </summary>
        public readonly string Temp = Path.Combine(Path.GetTempPath(), "talnoza-" + Guid.NewGuid().ToString("N"));
        public readonly IService Client;
        private readonly ServiceHost host;

        public ServiceFixture()
        {
            string stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));
            // Prepended, so programs in stubs are found before system programs of the same name.
            Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            Environment.SetEnvironmentVariable("RAMDISK_ROOT", Path.Combine(Temp, "ramdisks"));
            Directory.CreateDirectory(Temp);
            host = Program.Start();
            Client = new ChannelFactory<IService>(new BasicHttpBinding(), ConfigurationManager.AppSettings["ServiceAddress"]).CreateChannel();
        }

        public string Log()
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TalnoZa.log");
            // FileShare.ReadWrite lets the read succeed while Logger has the file open for
            // appending.
            using (StreamReader reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                return reader.ReadToEnd();
            }
        }

        public static bool HasError(string log, string path)
        {
            // A line counts when it carries Logger's " ERROR " marker and names path.
            return log.Split('\n').Any((line) => line.Contains(" ERROR ") && line.Contains(path));
        }

        /// <summary>
        /// Waits through two passes of the worker for an error naming path in the log after start,
        /// and answers that part of the log.
        /// </summary>
        public string WaitForError(int start, string path)
        {
            // Waits at most 250 times for 100 ms each, about 25 seconds; start skips log text
            // written before the step under test.
            for (int i = 0; i < 250 && !HasError(Log().Substring(start), path); i++)
            {
                Thread.Sleep(100);
            }
            // Checked again after the loop, so a timeout fails with a message instead of passing
            // silently.
            Assert.True(HasError(Log().Substring(start), path), "no pass logged an error for " + path);
            return Log().Substring(start);
        }

        public void Dispose()
        {
            // Stops the worker before closing the host, so no pass runs against a closed service.
            Client.StopSync(ServiceTest.Token);
            host.Close();
            Directory.Delete(Temp, true);
        }
    }

    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }

    [Collection("service")]
    public abstract class ServiceTest
    {
        public const string Token = "test-token";
        protected readonly ServiceFixture fixture;
        protected readonly IService client;

        protected ServiceTest(ServiceFixture fixture)
        {
            this.fixture = fixture;
            client = fixture.Client;
        }
    }
}
