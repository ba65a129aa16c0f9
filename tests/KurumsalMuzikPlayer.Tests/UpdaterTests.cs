/*
 * Runs Updater against the catalogue that DealerServer serves, and runs ArchiveExperiment against
 * real disk writes. The updater tests check the guncelleme folder under the data directory: a
 * partial download must not remain, a newer build is installed silently, and an update that is not
 * newer is thrown away. The archive tests check the total bytes written, the write rate and the
 * file layout for each write pattern.
 */
using System.Diagnostics;
using System.IO;
using Calsalor.Core;
using KurumsalMuzikPlayer.Engine;
using Newtonsoft.Json.Linq;
using Xunit;

namespace KurumsalMuzikPlayer.Tests
{
    public class UpdaterTests
    {
        static string Dir => Path.Combine(TestData.DataDir, "guncelleme");
        static string Catalogue => Path.Combine(TestData.Content, "katalog.json");

        [Fact]
        public void A_newer_build_is_downloaded_and_installed_at_the_next_start()
        {
            TestData.Fresh();
            TestData.Server();
            Assert.Null(Updater.ReadyVersion());
            Updater.Start();
            // Downloading runs in the background, so the test polls for up to 30 s until the ready
            // version reports 1.0.1.
            Assert.True(TestData.WaitFor(() => Updater.ReadyVersion() == "1.0.1", 30000));
            Assert.False(File.Exists(Path.Combine(Dir, "kurulum.exe.part")));

            Assert.True(Updater.TryInstallPending());
            // The test waits for the installer to write kuruldu.txt, then checks that the command
            // line recorded in it contains /VERYSILENT.
            Assert.True(TestData.WaitFor(() => File.Exists(Path.Combine(Dir, "kuruldu.txt")), 15000));
            Assert.Contains("/VERYSILENT", File.ReadAllText(Path.Combine(Dir, "kuruldu.txt")));

            // Not newer than the running build: dropped.
            File.WriteAllText(Path.Combine(Dir, "surum.json"), "{\"Version\":\"1.0.0\",\"Build\":" + AppInfo.Build + "}");
            // surum.json now names the running build, so the pending update is not newer. It must
            // be refused, and its installer and ready version must be removed.
            Assert.False(Updater.TryInstallPending());
            Assert.False(File.Exists(Path.Combine(Dir, "kurulum.exe")));
            Assert.Null(Updater.ReadyVersion());
        }

        [Fact]
        public void Without_a_newer_build_nothing_is_downloaded()
        {
            TestData.Fresh();
            TestData.Server();
            var original = File.ReadAllText(Catalogue);
            var c = JObject.Parse(original);
            // Setting update.build to the running build leaves the catalogue with nothing newer to
            // offer. The finally block restores the file because other tests share it.
            c["update"]["build"] = AppInfo.Build;
            File.WriteAllText(Catalogue, c.ToString());
            try
            {
                Updater.Start();
                // An absence cannot be polled for, so the test waits a fixed 20 s before checking
                // that nothing was downloaded.
                System.Threading.Thread.Sleep(20000);
                Assert.Null(Updater.ReadyVersion());
                Assert.False(Directory.Exists(Dir));
                Assert.False(Updater.TryInstallPending());
            }
            finally { File.WriteAllText(Catalogue, original); }
        }
    }

    public class ArchiveExperimentTests
    {
        static void Run(ArchiveExperiment.Pattern pattern, string dir)
        {
            // 0.002 GiB is 2,147,483 bytes. At 80 Mbps that takes about 215 ms, so the 180 ms
            // lower bound shows the writes are rate limited.
            var e = new ArchiveExperiment(dir, 0.002, pattern, 80);
            var sw = Stopwatch.StartNew();
            e.Start();
            Assert.True(TestData.WaitFor(() => e.Summary().EndsWith("bitti"), 10000));
            // 2 MiB at 80 Mbps takes about 210 ms
            Assert.InRange(sw.ElapsedMilliseconds, 180, 5000);
            Assert.Contains("80 Mbps", e.Summary());
            e.Stop();
        }

        [Fact]
        public void Blob_writes_one_growing_file_of_the_target_size()
        {
            var dir = Path.Combine(TestData.Root, "deney-blob");
            Run(ArchiveExperiment.Pattern.Blob, dir);
            var files = Directory.GetFiles(dir);
            Assert.Single(files);
            // 0.002 × 1024³ is 2,147,483.648, and the cast truncates it to 2,147,483 bytes.
            Assert.Equal((long)(0.002 * 1024 * 1024 * 1024), new FileInfo(files[0]).Length);
        }

        [Fact]
        public void Files_writes_segment_sized_files_up_to_the_target()
        {
            var dir = Path.Combine(TestData.Root, "deney-dosya");
            Run(ArchiveExperiment.Pattern.Files, dir);
            var files = Directory.GetFiles(dir, "*.ts");
            Assert.True(files.Length > 5);
            long total = 0;
            foreach (var f in files) total += new FileInfo(f).Length;
            Assert.Equal((long)(0.002 * 1024 * 1024 * 1024), total);
            // A segment is 192 KiB, 196,608 bytes. About 11 files reach the target, with a shorter
            // final file.
            Assert.Equal(192 * 1024, new FileInfo(files[0]).Length);
        }
    }
}
