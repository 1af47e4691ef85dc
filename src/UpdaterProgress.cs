/*
 * Progress snapshot: status, current file, per-file and overall byte counts, transfer speed.
 */
namespace Pelveno
{
    public class UpdaterProgress
    {
        public string Status;
        public string CurrentFile;
        public long FileDone, FileTotal;
        public long AllDone, AllTotal;
        public double BytesPerSecond;
    }
}
