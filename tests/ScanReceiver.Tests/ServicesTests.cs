/*
 * Tests the rules of three services on a temporary folder: LogService's retention (0 keeps only
 * the session, -1 keeps everything, N days prunes) and newest-first order; AdMediaService's import,
 * remove and rotate as persisted in ads.json; and NetworkEnvironmentService going from not
 * configured to configured through the netsh stand-in in stubs/netsh.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using ScanReceiver.Models;
using ScanReceiver.Services;
using Xunit;

namespace ScanReceiver.Tests
{
    /// <summary>
    /// xUnit creates a new instance for each test and disposes it afterwards, so every test gets
    /// its own empty folder, created in the constructor and deleted in Dispose.
    /// </summary>
    public sealed class ServicesTests : IDisposable
    {
        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, so folders from concurrent runs
        /// never collide.
        /// </summary>
        private readonly string _directory = Path.Combine(Path.GetTempPath(), "services-" + Guid.NewGuid().ToString("N"));

        public ServicesTests()
        {
            Directory.CreateDirectory(_directory);
        }

        public void Dispose()
        {
            // The recursive delete also removes the logs folder, the ads folder, ads.json and the
            // netsh state that the tests leave behind.
            Directory.Delete(_directory, true);
        }

        [Fact]
        public void LogServiceWithZeroRetentionKeepsOnlyTheSessionAndNoFile()
        {
            var path = Path.Combine(_directory, "logs", "scan.log");
            // A 7-day service writes a real file first, so the later File.Exists check shows the
            // file is gone after zero-retention use, not merely that none was ever created.
            new LogService(path, 7).Add(new ScanRecord { Code = "saved" });
            Assert.True(File.Exists(path));

            var log = new LogService(path, 0);
            log.Add(new ScanRecord { Code = "first" });
            log.Add(new ScanRecord { Code = "second" });

            // Recent is newest first, so "second", which was added last, comes before "first".
            Assert.Equal(new[] { "second", "first" }, log.Recent.Select(record => record.Code));
            Assert.False(File.Exists(path));
            // A fresh service on the same path finds nothing, so the zero-retention records lived
            // only in that instance's memory.
            Assert.Empty(new LogService(path, 0).Recent);
        }

        [Fact]
        public void LogServiceKeepsOldRecordsForeverUntilDayRetentionPrunesThem()
        {
            var path = Path.Combine(_directory, "logs", "scan.log");
            var log = new LogService(path, -1);
            // The ages 400 and 2 days sit on either side of the 3-day retention set later: 400 > 3
            // is pruned and 2 < 3 is kept.
            log.Add(new ScanRecord { Code = "old", Time = DateTime.Now.AddDays(-400) });
            log.Add(new ScanRecord { Code = "recent", Time = DateTime.Now.AddDays(-2) });
            log.Add(new ScanRecord { Code = "new" });

            // Reading back through a new -1 instance checks what reached the file, and -1 kept
            // even the 400-day record.
            Assert.Equal(new[] { "new", "recent", "old" }, new LogService(path, -1).Recent.Select(record => record.Code));

            log.SetRetentionDays(3);

            // Changing retention on the live instance prunes its in-memory list at once, without a
            // reload.
            Assert.Equal(new[] { "new", "recent" }, log.Recent.Select(record => record.Code));
            // A -1 reader drops nothing on load, so the missing "old" record here shows it was
            // pruned from the file itself.
            Assert.Equal(new[] { "new", "recent" }, new LogService(path, -1).Recent.Select(record => record.Code));
        }

        [Fact]
        public void AdMediaServicePersistsImportRemoveAndRotateInAdsJson()
        {
            var adsDirectory = Path.Combine(_directory, "ads");
            var manifestPath = Path.Combine(_directory, "ads.json");
            var sources = new[] { "a.png", "b.mp4", "notes.txt", "c.jpg" }.Select(name => Path.Combine(_directory, name)).ToArray();
            SaveImage(sources[0], ImageFormat.Png);
            // These three bytes are not a real video; the test only checks that the file is
            // imported and flagged IsVideo.
            File.WriteAllBytes(sources[1], new byte[] { 1, 2, 3 });
            File.WriteAllText(sources[2], "not an ad");
            SaveImage(sources[3], ImageFormat.Jpeg);
            var service = new AdMediaService(adsDirectory, manifestPath);

            service.ImportFiles(sources);
            var imported = ReadManifest(manifestPath);
            // notes.txt is skipped, and the remaining files keep the order they were passed in.
            Assert.Equal(new[] { "a.png", "b.mp4", "c.jpg" }, imported.Select(item => item.FileName));
            Assert.Equal(new[] { false, true, false }, imported.Select(item => item.IsVideo));

            // Rotating the video returns false.
            Assert.False(service.RotateRight(imported[1].Id));
            service.Remove(imported[1].Id);
            // a.png starts 4 wide by 2 high; a quarter turn makes it 2 by 4, which is checked
            // below.
            Assert.True(service.RotateRight(imported[0].Id));
            Assert.True(service.RotateLeft(imported[2].Id));

            Assert.Equal(new[] { "a.png", "c.jpg" }, ReadManifest(manifestPath).Select(item => item.FileName));
            // Remove deletes the copied file from the ads folder as well as its manifest entry.
            Assert.False(File.Exists(Path.Combine(adsDirectory, "b.mp4")));
            using (var rotated = Image.FromFile(Path.Combine(adsDirectory, "a.png")))
            {
                Assert.Equal(new Size(2, 4), rotated.Size);
            }

            // A new service over the same folder and manifest returns the surviving ids in their
            // original order, so this state comes back from ads.json.
            Assert.Equal(new[] { imported[0].Id, imported[2].Id }, new AdMediaService(adsDirectory, manifestPath).GetItems().Select(item => item.Id));
        }

        [Fact]
        public void NetworkEnvironmentServiceIsConfiguredAfterExecutingAgainstTheNetshStandIn()
        {
            var stubDirectory = FindNetshStandInDirectory();
            var previousPath = Environment.GetEnvironmentVariable("PATH");
            var previousState = Environment.GetEnvironmentVariable("SCANRECEIVER_NETSH_STATE");
            Environment.SetEnvironmentVariable("PATH", stubDirectory + Path.PathSeparator + previousPath);
            // The state path lies inside this test's folder, so each run starts with a new one,
            // and it is deleted with the folder.
            Environment.SetEnvironmentVariable("SCANRECEIVER_NETSH_STATE", Path.Combine(_directory, "netsh-state"));
            try
            {
                var service = new NetworkEnvironmentService();
                var hosts = new[] { "127.0.0.1" };

                Assert.False(service.IsConfigured(18765, hosts));
                service.ExecuteElevated(18765, hosts);

                Assert.True(service.IsConfigured(18765, hosts));
                // A second port stays unconfigured, so the check depends on the port passed in and
                // not only on whether the execute call ran.
                Assert.False(service.IsConfigured(18766, hosts));
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", previousPath);
                Environment.SetEnvironmentVariable("SCANRECEIVER_NETSH_STATE", previousState);
            }
        }

        private static void SaveImage(string path, ImageFormat format)
        {
            // Its unequal sides make a quarter turn show up as swapped width and height.
            using var bitmap = new Bitmap(4, 2);
            bitmap.Save(path, format);
        }

        private static List<AdMediaItem> ReadManifest(string path)
        {
            // ads.json is read directly rather than through the service, so the asserts see
            // exactly what was written to disk.
            return JsonConvert.DeserializeObject<List<AdMediaItem>>(File.ReadAllText(path));
        }

        /// <summary>
        /// Looks above the test assembly for the repository's stubs/netsh, then on PATH, where
        /// scripts/test.sh puts it.
        /// </summary>
        private static string FindNetshStandInDirectory()
        {
            var candidates = new List<string>();
            // Parent is null at the filesystem root, which ends the walk; nearer folders are added
            // first and so win.
            for (var directory = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); directory is not null; directory = directory.Parent)
            {
                candidates.Add(Path.Combine(directory.FullName, "stubs", "netsh"));
            }

            // An unset PATH is treated as empty.
            candidates.AddRange((Environment.GetEnvironmentVariable("PATH") ?? string.Empty).Split(Path.PathSeparator));
            // Repository candidates come before PATH entries, so a stubs/netsh found above the
            // assembly is preferred.
            var found = candidates.FirstOrDefault(candidate => File.Exists(Path.Combine(candidate, "netsh")));
            return found ?? throw new DirectoryNotFoundException("stubs/netsh not found");
        }
    }
}
