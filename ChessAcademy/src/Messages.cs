/// <summary>
/// Holds request fields and search results as plain settable properties with no checks, so any
/// field left unset stays null, zero or false.
/// </summary>
internal sealed class Request {
    public int id { get; set; }
    public string action { get; set; }
    public string text { get; set; }
    public int rate { get; set; }
    public string mode { get; set; }
    public string endpoint { get; set; }
    public string path { get; set; }
    public string body { get; set; }
    public string engine { get; set; }
    public string moves { get; set; }
    public string fen { get; set; }
    public bool elite { get; set; }
    public int lines { get; set; }
    public int milliseconds { get; set; }
    public int skill { get; set; }
}

internal sealed class SearchResult {
    public string move { get; set; }
    public string line { get; set; }
    public string score { get; set; }
    public int depth { get; set; }
    /// <summary>
    /// Each entry is itself a SearchResult, so results can nest to any depth; the array stays null
    /// unless assigned.
    /// </summary>
    public SearchResult[] alternatives { get; set; }
}
