namespace Torvevex.Shared;

/// <summary>
/// One file of the update manifest; the same shape is written beside a staged file as its pending
/// "&lt;file&gt;.json", which holds the hash the staged file must match.
/// </summary>
public sealed class UpdateFileEntry
{
    public string Target { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public string Url { get; set; } = "";
}
