using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace Pelveno
{
    /// <summary>
    /// Aduce jocul la zi de pe serverul de update: manifestul, propriul exe si fisierele jocului.
    /// Every step is reported as an UpdaterProgress with a status from Texts.
    /// </summary>
    public class Updater
    {
        /// <summary>Adresa serverului (UpdateUrl din Pelveno.exe.config); the window fetches the banner from it too.</summary>
        public readonly string BaseUrl = ConfigurationManager.AppSettings["UpdateUrl"];

        private const int Tries = 3;
        private readonly string _gameDir;
        private readonly Action<UpdaterProgress> _progress;
        private readonly CancellationToken _token;

        public Updater(string gameDir, Action<UpdaterProgress> progress, CancellationToken token)
        {
            _gameDir = gameDir;
            _progress = progress;
            _token = token;
        }

        public Manifest LoadManifest()
        {
            Report("checking_server", null);
            using (var web = new WebClient { Encoding = Encoding.UTF8 })
                return new JavaScriptSerializer().Deserialize<Manifest>(web.DownloadString(BaseUrl + "manifest.json"));
        }

        /// <summary>
        /// Downloads the server's patcher into exePath + ".new" when its md5 differs from the exe's;
        /// false when there is nothing to do.
        /// </summary>
        public bool UpdateSelf(Manifest manifest, string exePath)
        {
            if (manifest.patcher == null || Md5(exePath) == manifest.patcher.md5) return false;
            Report("self_update", manifest.patcher.path);
            Download(manifest.patcher, exePath + ".new", 0, manifest.patcher.size);
            return true;
        }

        /// <summary>Fisierele lipsa sau cu alta marime sau alt md5 decat in manifest.</summary>
        public List<ManifestFile> OutOfDate(Manifest manifest)
        {
            Report("checking_files", null);
            return manifest.files.Where(f =>
            {
                var info = new FileInfo(LocalPath(f));
                return !info.Exists || info.Length != f.size || Md5(info.FullName) != f.md5;
            }).ToList();
        }

        public void UpdateGame(Manifest manifest)
        {
            var todo = OutOfDate(manifest);
            long allTotal = todo.Sum(f => f.size), allDone = 0;
            foreach (var f in todo)
            {
                Download(f, LocalPath(f), allDone, allTotal);
                allDone += f.size;
            }
            _progress(new UpdaterProgress { Status = Texts.Get("ready"), AllDone = allDone, AllTotal = allTotal });
        }

        private string LocalPath(ManifestFile f)
        {
            return Path.Combine(_gameDir, f.path.Replace('/', Path.DirectorySeparatorChar));
        }

        /// <summary>
        /// Descarca fisierul in bucati langa tinta, verifica md5 si il muta peste tinta. A failed
        /// request, a broken connection or a wrong md5 starts it again; the third failure is thrown.
        /// </summary>
        private void Download(ManifestFile f, string target, long allDone, long allTotal)
        {
            string temp = target + ".tmp";
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    Fetch(f, temp, allDone, allTotal);
                    _progress(new UpdaterProgress { Status = Texts.Get("verifying"), CurrentFile = f.path, FileDone = f.size, FileTotal = f.size, AllDone = allDone + f.size, AllTotal = allTotal });
                    if (Md5(temp) == f.md5) break;
                    if (attempt == Tries) throw new InvalidOperationException("md5 " + f.path);
                }
                catch (Exception e) when ((e is WebException || e is IOException) && attempt < Tries) { }
                Report("retrying", f.path);
            }
            File.Delete(target);
            File.Move(temp, target);
        }

        private void Fetch(ManifestFile f, string temp, long allDone, long allTotal)
        {
            var sw = Stopwatch.StartNew();
            long done = 0;
            using (var response = WebRequest.Create(BaseUrl + f.path).GetResponse())
            using (var input = response.GetResponseStream())
            using (var output = File.Create(temp))
            {
                var buffer = new byte[65536];
                int n;
                while ((n = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    _token.ThrowIfCancellationRequested();
                    output.Write(buffer, 0, n);
                    done += n;
                    _progress(new UpdaterProgress
                    {
                        Status = Texts.Get("downloading"), CurrentFile = f.path, FileDone = done, FileTotal = f.size,
                        AllDone = allDone + done, AllTotal = allTotal, BytesPerSecond = done / Math.Max(sw.Elapsed.TotalSeconds, 0.001)
                    });
                }
            }
        }

        private void Report(string key, string file)
        {
            _progress(new UpdaterProgress { Status = Texts.Get(key), CurrentFile = file });
        }

        private static string Md5(string path)
        {
            using (var md5 = MD5.Create())
            using (var stream = File.OpenRead(path))
                return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }
    }
}
