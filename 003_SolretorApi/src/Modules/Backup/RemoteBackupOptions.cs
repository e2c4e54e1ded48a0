namespace Solretor.Api.Modules.Backup;

// Off-site copies. The local directory shares a disk with the
// database; the remote copy keeps its own retention (daily + weekly).
public sealed class RemoteBackupOptions
{
    // Remote copies are on only when endpoint, bucket and access key
    // are all set.
    public bool Configured => Endpoint.Length > 0 && Bucket.Length > 0 && AccessKey.Length > 0;

    public string Endpoint { get; set; } = "";   // e.g. https://s3.eu-south-1.amazonaws.com
    public string Region { get; set; } = "us-east-1";
    public string Bucket { get; set; } = "";
    public string Prefix { get; set; } = "solretor/";
    public string AccessKey { get; set; } = "";
    public string SecretKey { get; set; } = "";
    // Days always kept / ISO weeks kept.
    public int KeepDaily { get; set; } = 30;
    public int KeepWeekly { get; set; } = 26;
    public int IntervalMinutes { get; set; } = 10;
}
