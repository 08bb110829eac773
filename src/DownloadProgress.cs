namespace KioskInstaller
{
    public class DownloadProgress
    {
        public long Received { get; set; }
        public long Total { get; set; }
        public double BytesPerSecond { get; set; }
        public bool FromCache { get; set; }
    }
}
