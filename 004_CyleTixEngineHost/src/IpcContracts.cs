namespace CyleTixEngineHost;

// The pipe's wire contract: one JSON request line in, one JSON response line
// out. IpcJsonContext writes the names in camelCase as the clients read them.
internal sealed class IpcRequest
{
    public string Cmd { get; set; } = "";
    public string? Arg { get; set; }
}

internal sealed class IpcResponse
{
    public bool Ok { get; set; }
    public string Cmd { get; set; } = "";
    public string? Error { get; set; }
    public string? EngineVersion { get; set; }
    public int BaseCount { get; set; }
    public int TotalRecords { get; set; }
    public CyleTix.Detection.PavHybridSnapshot? Hybrid { get; set; }
    public string? DefinitionFreshness { get; set; }
    public ScanResultDto? Scan { get; set; }
    public FolderScanDto? Folder { get; set; }
}

// One file's result. The strings default to "" because the clients read them
// without a null check.
internal sealed class ScanResultDto
{
    public string Path { get; set; } = "";
    public int RawCheckResult { get; set; }
    public string Verdict { get; set; } = "";
    public string VirusName { get; set; } = "";
    public string VirusNameDisplay { get; set; } = "";
    public string VirusType { get; set; } = "";
    public string ModuleName { get; set; } = "";
    public int FileKind { get; set; }
    public string? LastError { get; set; }
    public List<string>? DetectionIds { get; set; }
    public long? PackageSequence { get; set; }
}

internal sealed class FolderScanDto
{
    public string Root { get; set; } = "";
    public int FilesScanned { get; set; }
    public int Detected { get; set; }
    public int Errors { get; set; }
    public bool Cancelled { get; set; }
    public List<string> Detections { get; set; } = new();
}
