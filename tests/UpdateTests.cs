/*
 * Runs the built patcher in command-line mode against a TestServer, checking exit codes, log text,
 * request counts and the bytes left in the game folder. As these tests assert, exit code 0 means a
 * finished run, 1 an error and 2 a self-update.
 */
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace Pelveno.Tests
{
    /// <summary>The command-line jobs, through the built Pelveno.exe against a TestServer.</summary>
    public class UpdateTests
    {
        [Fact]
        public void CliBringsTheGameUpToDateInTheLanguageOfLocaleCfg()
        {
            using (var server = new TestServer())
            {
                server.Files["pack/a.eix"] = Encoding.ASCII.GetBytes("index");
                server.Files["pack/a.epk"] = new byte[200000];
                server.Publish();
                string game = server.Game();

                Assert.Equal(0, TestServer.Cli(game, out string log));
                Assert.Contains("manifest 7, files 2", log);
                Assert.Contains(" pack/a.eix", log);
                Assert.Contains(" pack/a.epk", log);
                Assert.Contains("DONE", log);
                Assert.Equal(server.Files["pack/a.epk"], File.ReadAllBytes(Path.Combine(game, "pack", "a.epk")));

                // a second run, in German, downloads only the changed file
                File.WriteAllText(Path.Combine(game, "data", "locale.cfg"), "de\n");
                // Same length as the served file, so only the md5 check can find the change.
                File.WriteAllText(Path.Combine(game, "pack", "a.eix"), "INDEX");
                Assert.Equal(0, TestServer.Cli(game, out log));
                Assert.Contains("Update-Server wird geprüft", log);
                Assert.Equal("index", File.ReadAllText(Path.Combine(game, "pack", "a.eix")));
                // The index was fetched once per run; the unchanged pack matched and was not
                // fetched again.
                Assert.Equal(2, server.Hits["pack/a.eix"]);
                Assert.Equal(1, server.Hits["pack/a.epk"]);
            }
        }

        [Fact]
        public void SelfUpdateReplacesThePatcherAndRestartsIt()
        {
            using (var server = new TestServer())
            {
                // the built patcher with bytes after its end: a different exe that still runs
                server.Files["Pelveno.exe"] = File.ReadAllBytes(Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "Pelveno.exe")).Concat(Encoding.ASCII.GetBytes("new")).ToArray();
                server.Publish("Pelveno.exe");
                string game = server.Game(), exe = Path.Combine(game, "Pelveno.exe");

                Assert.Equal(2, TestServer.Cli(game, out string log));
                Assert.Contains("SELF-UPDATE", log);
                // --self-update copies the ".new" copy over Pelveno.exe; the restarted one removes it
                for (int i = 0; i < 300 && File.Exists(exe + ".new"); i++) Thread.Sleep(100);
                Assert.False(File.Exists(exe + ".new"));
                Assert.Equal(server.Files["Pelveno.exe"], File.ReadAllBytes(exe));
            }
        }

        [Fact]
        public void ServerDownFailsTheRun()
        {
            string game;
            // Disposing the server first leaves nothing listening on its port, so loading the
            // manifest fails.
            using (var server = new TestServer()) game = server.Game();
            Assert.Equal(1, TestServer.Cli(game, out string log));
            Assert.Contains("ERROR System.Net.WebException", log);
        }

        [Fact]
        public void BrokenDownloadIsRetried()
        {
            using (var server = new TestServer())
            {
                server.Files["pack/a.epk"] = Enumerable.Range(0, 300000).Select(i => (byte)i).ToArray();
                // Two breaks stay below Updater's three tries, so the third attempt succeeds.
                server.Breaks["pack/a.epk"] = 2;
                server.Publish();
                string game = server.Game();
                Assert.Equal(0, TestServer.Cli(game, out string log));
                Assert.Contains("retrying", log);
                Assert.Equal(server.Files["pack/a.epk"], File.ReadAllBytes(Path.Combine(game, "pack", "a.epk")));
            }
        }

        [Fact]
        public void WrongMd5FailsAfterThreeTries()
        {
            using (var server = new TestServer())
            {
                server.Files["pack/a.epk"] = Encoding.ASCII.GetBytes("good");
                server.Publish();
                // The manifest keeps the first file's hash; the new bytes have the same length but
                // a different md5, so every attempt fails verification.
                server.Files["pack/a.epk"] = Encoding.ASCII.GetBytes("evil");
                string game = server.Game();
                Assert.Equal(1, TestServer.Cli(game, out string log));
                Assert.Contains("ERROR System.InvalidOperationException: md5 pack/a.epk", log);
                // All three tries reached the server, and no file was moved into place because
                // verification never passed.
                Assert.Equal(3, server.Hits["pack/a.epk"]);
                Assert.False(File.Exists(Path.Combine(game, "pack", "a.epk")));
            }
        }
    }
}
