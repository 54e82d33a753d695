namespace DomainTrail.Core.Store;

/// <summary>
/// How far one domain controller's Security log has been read, and how the last attempt went.
/// LastRecordId 0 means nothing has been read yet.
/// </summary>
public sealed class DcBookmark
{
    public string Dc { get; set; } = "";
    public long LastRecordId { get; set; }
    public DateTime? LastEventUtc { get; set; }
    public DateTime? LastOkUtc { get; set; }
    public DateTime? LastAttemptUtc { get; set; }

    /// <summary>Empty when the last attempt read the log.</summary>
    public string LastError { get; set; } = "";
    public int LastAdded { get; set; }
}
