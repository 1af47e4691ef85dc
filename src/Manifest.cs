using System.Collections.Generic;

namespace Pelveno
{
    /// <summary>
    /// manifest.json de pe serverul de update, citit cu JavaScriptSerializer: campurile poarta
    /// numele din json. Only version and files are required.
    /// </summary>
    public class Manifest
    {
        public string version;
        public ManifestFile patcher;
        public List<ManifestFile> files;
        public string banner, website, itemshop;
        public List<string> news;
        public List<ManifestEvent> events;
    }

    /// <summary>A file on the server; path uses '/' and is relative to the base address and the game folder.</summary>
    public class ManifestFile
    {
        public string path;
        public long size;
        public string md5;
    }

    /// <summary>Un eveniment; end is an ISO 8601 time, for example 2026-12-31T20:00:00Z.</summary>
    public class ManifestEvent
    {
        public string name;
        public string end;
    }
}
