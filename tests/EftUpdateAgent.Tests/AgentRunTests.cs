/*
 * Runs Update.exe end to end with one AgentRun per test. xUnit builds a new class instance for
 * each test and calls Dispose afterwards, so every test has its own folders, port and server.
 * ServeSoftware publishes the wwpc folder with two text files and a zip under lib, then starts the
 * server.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace EftUpdateAgent.Tests
{
    /// <summary>
    /// Update.exe as a process under Xvfb, against the stand-in update server in stubs/.
    /// </summary>
    public class AgentRunTests : IDisposable
    {
        private readonly AgentRun _run = new AgentRun();

        public void Dispose()
        {
            _run.Dispose();
        }

        private void ServeSoftware()
        {
            _run.Serve("wwpc", "readme.txt", "hello");
            _run.Serve("wwpc", "lib/sub.txt", "sub");
            using (ZipArchive zip = ZipFile.Open(Path.Combine(_run.Work, "root", "wwpc", "lib", "data.zip"), ZipArchiveMode.Create))
            using (StreamWriter writer = new StreamWriter(zip.CreateEntry("data.txt").Open()))
            {
                writer.Write("inner");
            }
            _run.StartServer();
        }

        [Theory]
        [InlineData("update", "更新失败")]
        [InlineData("install", "安装失败")]
        public void NoServerListeningEndsInFailedBox(string setupType, string title)
        {
            // No server was started, so the first post to the configured port fails; the box title
            // depends on the setup type.
            _run.Run(setupType + " private");

            Assert.Equal(new[] { title }, _run.ClosedBoxes);
            Assert.Contains("RoundPostData() error", _run.Output);
        }

        [Fact]
        public void FirstUpdateAppliesEveryFileAndStartsSoftware()
        {
            ServeSoftware();
            _run.Run("update private");

            Assert.Empty(_run.ClosedBoxes);
            Assert.Equal("sub", File.ReadAllText(Path.Combine(_run.Soft, "lib", "sub.txt")));
            // The zip is extracted into its own folder and then removed, yet it stays listed in
            // the version config.
            Assert.Equal("inner", File.ReadAllText(Path.Combine(_run.Soft, "lib", "data.txt")));
            Assert.False(File.Exists(Path.Combine(_run.Soft, "lib", "data.zip")));
            Assert.Equal(new[] { "lib/data.zip", "lib/sub.txt", "norriria.exe", "readme.txt" }, _run.ConfiguredValues("File", "name"));
            // started.txt holds the arguments the agent passed to the program it launched.
            Assert.Equal("1 private", _run.StartedWith());
        }

        [Fact]
        public void SecondUpdateDownloadsTheChangedFileAlone()
        {
            ServeSoftware();
            _run.Run("update private");
            // Requests from the first run are counted so that only the second run's requests are
            // compared.
            int before = _run.GetRequests().Length;
            _run.Serve("wwpc", "readme.txt", "hello again");
            File.Delete(Path.Combine(_run.Soft, "started.txt"));

            // No run model is given, yet the program is expected to start with "private" again,
            // carried over from the first run.
            _run.Run("update");

            Assert.Equal(new[] { "GET /wwpc/readme.txt" }, _run.GetRequests().Skip(before).Select(r => r.Split(' ')[0] + " " + r.Split(' ')[2]));
            Assert.Equal("hello again", File.ReadAllText(Path.Combine(_run.Soft, "readme.txt")));
            Assert.Equal("1 private", _run.StartedWith());
            // Two runs must still leave a single server entry in the version config.
            Assert.Single(_run.ConfiguredValues("ETaxServer", "url"));
        }

        [Fact]
        public void PlatformFromApplyVersionConfigPicksTheServerFolder()
        {
            ServeSoftware();
            _run.Serve("other", "other.txt", "other platform");
            Directory.CreateDirectory(Path.Combine(_run.Soft, "config"));
            // NeedVersion chooses the served folder, so files come from root/other and nothing
            // from wwpc is applied.
            File.WriteAllText(Path.Combine(_run.Soft, "config", "ApplyVersionConfig.xml"), "<ApplyVersion><NeedVersion>other</NeedVersion></ApplyVersion>");

            _run.Run("update internal");

            Assert.Equal("other platform", File.ReadAllText(Path.Combine(_run.Soft, "other.txt")));
            Assert.False(File.Exists(Path.Combine(_run.Soft, "readme.txt")));
            Assert.Equal("1 internal", _run.StartedWith());
        }

        [Fact]
        public void ServiceErrorCodeEndsInFailedBox()
        {
            // The server runs but serves nothing, and the failure box is expected to follow.
            _run.StartServer();

            _run.Run("update private");

            Assert.Equal(new[] { "更新失败" }, _run.ClosedBoxes);
        }

        [Fact]
        public void FileChangedLocallyFailsTheMd5Check()
        {
            ServeSoftware();
            _run.Run("update private");
            // Changing an applied file makes the next run fail its check; started.txt is deleted
            // first so that its absence shows the software was not launched.
            File.WriteAllText(Path.Combine(_run.Soft, "lib", "sub.txt"), "changed here");
            File.Delete(Path.Combine(_run.Soft, "started.txt"));

            _run.Run("update private");

            Assert.Equal(new[] { "更新失败" }, _run.ClosedBoxes);
            Assert.False(File.Exists(Path.Combine(_run.Soft, "started.txt")));
        }

        [Fact]
        public void InstallWithAutorunCreatesShortcutAndStartsSoftware()
        {
            ServeSoftware();
            _run.Run("install private autorun");

            Assert.Empty(_run.ClosedBoxes);
            Assert.Equal("hello", File.ReadAllText(Path.Combine(_run.Soft, "readme.txt")));
            Shortcut link = new Shortcut();
            // Reading the link back with Shortcut.Load checks the file that Update.exe wrote.
            link.Load(Path.Combine(_run.Desktop, "norriria(企业版).lnk"));
            Assert.Equal(Path.Combine(_run.Soft, "norriria.exe"), link.Path);
            Assert.Equal("1 private", _run.StartedWith());
        }

        [Fact]
        public void UpdateRenamesTheOldDesktopShortcut()
        {
            ServeSoftware();
            Directory.CreateDirectory(_run.Desktop);
            Shortcut link = new Shortcut();
            link.Path = Path.Combine(_run.Soft, "norriria.exe");
            // A shortcut under the old name; the run is expected to show the rename notice and
            // leave only the new-named link.
            link.Save(Path.Combine(_run.Desktop, "syrolor(企业版).lnk"));

            _run.Run("update private");

            Assert.Equal(new[] { "软件更名告知" }, _run.ClosedBoxes);
            Assert.Equal(new[] { "norriria(企业版).lnk" }, Directory.GetFiles(_run.Desktop).Select(Path.GetFileName));
        }
    }
}
