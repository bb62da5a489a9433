/*
 * Describes one sync run: SyncOptions holds what to fetch and where, SyncProgress reports advance,
 * and SyncResult gathers counts and failures.
 */
namespace SolnoRia.Conteudos.Core;

public sealed class SyncOptions
{
    /// <summary>Pasta-alvo no disco.</summary>
    public required string DestinationRoot { get; init; }

    public string RemoteRoot { get; init; } = "CONTEUDOS";

    /// <summary>
    /// Whole categories to sync; marked required, so every caller must set it, even to an empty
    /// list.
    /// </summary>
    public required IReadOnlyList<string> Categories { get; init; }

    /// <summary>Programas escolhidos em vez da categoria inteira, no formato "Categoria/Programa".</summary>
    public IReadOnlyList<string> ProgramFolders { get; init; } = Array.Empty<string>();

    public bool DeleteRemoved { get; init; }
    public bool Flat { get; init; }
    public int Parallel { get; init; } = 2;
    /// <summary>
    /// Defaults to the folder name AppSettings uses for flat mode.
    /// </summary>
    public string FlatFolderName { get; init; } = AppSettings.FlatFolderName;
}

public sealed record SyncProgress(string Phase, string CurrentFile, long TotalBytes, long DoneBytes,
    int TotalFiles, int DoneFiles, double BytesPerSecond);

public sealed record SyncFailure(string File, string Message);

public sealed class SyncResult
{
    public int Downloaded { get; set; }
    public int UpToDate { get; set; }
    public int Deleted { get; set; }
    public long Bytes { get; set; }
    public List<SyncFailure> Failures { get; } = new();
    public bool Cancelled { get; set; }
    public TimeSpan Elapsed { get; set; }

    /// <summary>
    /// False when any failure is recorded or the run was cancelled, even if some files downloaded.
    /// </summary>
    public bool Ok => Failures.Count == 0 && !Cancelled;
}
