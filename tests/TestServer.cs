/*
 * Runs a throwaway HTTP update server on a free loopback port for tests. Byte arrays put in Files
 * are served by path, every request is counted in Hits, and a positive Breaks count makes that
 * many downloads stop halfway. Publish must run after Files is filled, because it freezes their
 * sizes and md5 hashes into manifest.json. Game then builds a fresh game folder pointed at this
 * server, and Start or Cli launch the built patcher there.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Pelveno.Tests
{
    /// <summary>An update server on 127.0.0.1 for one test: serves Files, counts Hits, breaks the first Breaks[path] downloads.</summary>
    internal sealed class TestServer : IDisposable
    {
        public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
        public readonly Dictionary<string, int> Hits = new Dictionary<string, int>();
        public readonly Dictionary<string, int> Breaks = new Dictionary<string, int>();
        public readonly int Port;
        private readonly HttpListener _listener = new HttpListener();

        public TestServer()
        {
            // Binding port 0 makes the system pick a free port; the probe is released so
            // HttpListener can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _listener.Prefixes.Add("http://127.0.0.1:" + Port + "/");
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        /// <summary>Writes manifest.json over every file but the patcher, with their true sizes and md5s.</summary>
        public void Publish(string patcher = null)
        {
            // The manifest is left out of its own file list, and the patcher goes into its own
            // entry instead of the game files.
            var files = Files.Keys.Where(k => k != "manifest.json" && k != patcher).Select(Entry);
            Files["manifest.json"] = Encoding.UTF8.GetBytes("{ \"version\": \"7\", \"files\": [" + string.Join(",", files) + "]" +
                (patcher != null ? ", \"patcher\": " + Entry(patcher) : "") + " }");
        }

        private string Entry(string path)
        {
            using (var md5 = MD5.Create())
                return "{ \"path\": \"" + path + "\", \"size\": " + Files[path].Length + ", \"md5\": \"" +
                    BitConverter.ToString(md5.ComputeHash(Files[path])).Replace("-", "").ToLowerInvariant() + "\" }";
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = _listener.GetContext(); }
                catch (Exception) { return; }
                string path = context.Request.Url.AbsolutePath.TrimStart('/');
                // Counted before the 404 check, so requests for missing paths show up in Hits too.
                Hits[path] = Hits.TryGetValue(path, out int hits) ? hits + 1 : 1;
                if (!Files.TryGetValue(path, out byte[] data))
                {
                    context.Response.StatusCode = 404;
                    context.Response.Close();
                    continue;
                }
                // The full length is promised before any bytes are written, so a shortened body
                // looks like a broken connection to the client.
                context.Response.ContentLength64 = data.Length;
                // Example: 300000 bytes with Breaks 2 sends 150000 bytes and aborts twice, then
                // serves the whole file on the third request.
                if (Breaks.TryGetValue(path, out int breaks) && breaks > 0)
                {
                    Breaks[path] = breaks - 1;
                    context.Response.OutputStream.Write(data, 0, data.Length / 2);
                    context.Response.Abort();
                    continue;
                }
                context.Response.OutputStream.Write(data, 0, data.Length);
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }

        /// <summary>A new game folder holding the built Pelveno.exe in English, whose UpdateUrl points at this server.</summary>
        public string Game()
        {
            string dir = Path.Combine(Path.GetTempPath(), "pelveno-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Pelveno.exe"), Path.Combine(dir, "Pelveno.exe"));
            // The URL ends with '/', since Updater builds addresses by appending paths to it.
            File.WriteAllText(Path.Combine(dir, "Pelveno.exe.config"), "<configuration><appSettings><add key=\"UpdateUrl\" value=\"http://127.0.0.1:" +
                Port + "/\" /></appSettings></configuration>");
            Directory.CreateDirectory(Path.Combine(dir, "data"));
            File.WriteAllText(Path.Combine(dir, "data", "locale.cfg"), "en");
            return dir;
        }

        public static Process Start(string game, string args, bool display = true)
        {
            var info = new ProcessStartInfo(Path.Combine(game, "Pelveno.exe"), args) { UseShellExecute = false, WorkingDirectory = game };
            // Removing DISPLAY keeps the child from reaching the X server.
            if (!display) info.EnvironmentVariables.Remove("DISPLAY");
            return Process.Start(info);
        }

        /// <summary>
        /// Runs "Pelveno.exe --cli log.txt" in the game folder, without a display: a patcher that it
        /// restarts after a self-update then stops at once, after removing its ".new" copy.
        /// </summary>
        public static int Cli(string game, out string log)
        {
            using (var p = Start(game, "--cli log.txt", false))
            {
                // A run that hangs fails after 60 s instead of blocking the test; the log is read
                // only after the process exits.
                Xunit.Assert.True(p.WaitForExit(60000));
                log = File.ReadAllText(Path.Combine(game, "log.txt"));
                return p.ExitCode;
            }
        }
    }
}
