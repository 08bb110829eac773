using System.Collections.Generic;

namespace KioskInstaller
{
    /// <summary>The version catalog, manifest.json at the bucket root; newest version first.</summary>
    public class Manifest
    {
        public List<ManifestVersion> Versions { get; set; }
        public ManifestInstaller Demo { get; set; }
    }

    public class ManifestVersion
    {
        public string Version { get; set; }
        public List<ManifestInstaller> Installers { get; set; }
        public ManifestAndroid Android { get; set; }
    }

    public class ManifestInstaller
    {
        public string Version { get; set; }
        public string FrontApi { get; set; }
        public string FileName { get; set; }
        public string Path { get; set; }
        public long Size { get; set; }
        public string Sha256 { get; set; }
    }

    public class ManifestAndroid
    {
        public string Path { get; set; }
        public string DownloadUrl { get; set; }
        public string SignatureChecksum { get; set; }
        public string ComponentName { get; set; }
    }
}
