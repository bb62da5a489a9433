/*
 * Runs SyncEngine end to end against a StubServer. Each test instance gets fresh temporary folders
 * for the download index and the destination, and Dispose removes them together with the server.
 * The cases cover hierarchical download and a repeat run, flat naming of clashing files, and
 * deletion of files removed on the server.
 */
using SolnoRia.Conteudos.Core;

namespace SolnoRia.Conteudos.Tests;

public sealed class SyncEngineTests : IDisposable
{
    private readonly StubServer _server = new();
    private readonly string _data = Directory.CreateTempSubdirectory("solnoria-data").FullName;
    private readonly string _destination = Directory.CreateTempSubdirectory("solnoria-destino").FullName;

    public void Dispose()
    {
        _server.Dispose();
        Directory.Delete(_data, true);
        Directory.Delete(_destination, true);
    }

    private string IndexPath => Path.Combine(_data, "baixados.txt");

    /// <summary>
    /// Every call opens its own client and a new SyncEngine on the same index file, so a second
    /// call sees what the first one recorded.
    /// </summary>
    private async Task<SyncResult> RunAsync(IReadOnlyList<string> categories, IReadOnlyList<string>? programs = null,
        bool flat = false, bool deleteRemoved = false, IProgress<SyncProgress>? progress = null)
    {
        using var client = _server.Client();
        return await new SyncEngine(client, IndexPath).RunAsync(new SyncOptions
        {
            DestinationRoot = _destination, Categories = categories, ProgramFolders = programs ?? Array.Empty<string>(),
            Flat = flat, DeleteRemoved = deleteRemoved,
        }, progress);
    }

    private sealed class Recorder : IProgress<SyncProgress>
    {
        public List<SyncProgress> Reports { get; } = new();
        /// <summary>
        /// The lock keeps Add consistent if reports arrive from several threads at once.
        /// </summary>
        public void Report(SyncProgress value) { lock (Reports) Reports.Add(value); }
    }

    [Fact]
    public async Task Hierarchical_DownloadsCategoryAndProgram_ThenCountsThemUpToDate()
    {
        _server.Put("CONTEUDOS/PROGRAMAS - Manhã/Show A/ep1.mp3", "um");
        _server.Put("CONTEUDOS/PROGRAMAS - Manhã/Show B/ep2.mp3", "dois");
        _server.Put("CONTEUDOS/FIM DE SEMANA/Show C/ep3.mp3", "três");
        _server.Put("CONTEUDOS/FIM DE SEMANA/Show D/ep4.mp3", "quatro");
        var progress = new Recorder();

        // The whole first category is chosen plus only Show C from the second. That gives 2 + 1 =
        // 3 files, and Show D stays out.
        var first = await RunAsync(new[] { "PROGRAMAS - Manhã" }, new[] { "FIM DE SEMANA/Show C" }, progress: progress);

        Assert.True(first.Ok);
        Assert.Equal(3, first.Downloaded);
        var expected = new[] { "PROGRAMAS - Manhã/Show A/ep1.mp3", "PROGRAMAS - Manhã/Show B/ep2.mp3", "FIM DE SEMANA/Show C/ep3.mp3" }
            .Select(p => Path.Combine(_destination, p)).ToList();
        Assert.Equal("três", File.ReadAllText(expected[2]));
        Assert.False(Directory.Exists(Path.Combine(_destination, "FIM DE SEMANA", "Show D")));
        // The fixed write time that Put sets on the server is carried over to each local copy.
        Assert.All(expected, f => Assert.Equal(new DateTime(2026, 3, 1, 12, 0, 0), File.GetLastWriteTimeUtc(f)));
        // The index holds one full local path for each downloaded file.
        Assert.Equal(expected.Order(), File.ReadAllLines(IndexPath).Order());
        Assert.Contains(progress.Reports, r => r.CurrentFile == "ep1.mp3");

        // The same selection again finds all 3 files present, so none is downloaded.
        var second = await RunAsync(new[] { "PROGRAMAS - Manhã" }, new[] { "FIM DE SEMANA/Show C" });

        Assert.Equal((0, 3), (second.Downloaded, second.UpToDate));
    }

    [Fact]
    public async Task Flat_PrefixesRepeatedNamesWithTheirParentFolder()
    {
        _server.Put("CONTEUDOS/Cat/Show A/ep.mp3", "a");
        _server.Put("CONTEUDOS/Cat/Show B/ep.mp3", "b");
        _server.Put("CONTEUDOS/Cat/Show B/unico.mp3", "c");

        // Show A and Show B both hold ep.mp3, so those two get their folder name as a prefix,
        // while unico.mp3 keeps its plain name.
        await RunAsync(new[] { "Cat" }, flat: true);

        var folder = Path.Combine(_destination, AppSettings.FlatFolderName);
        Assert.Equal(new[] { "Show A - ep.mp3", "Show B - ep.mp3", "unico.mp3" },
            Directory.GetFiles(folder).Select(Path.GetFileName).Order());
        Assert.Equal("b", File.ReadAllText(Path.Combine(folder, "Show B - ep.mp3")));
    }

    [Fact]
    public async Task DeleteRemoved_DeletesWhatTheServerRemoved_AndKeepsTheUsersOwnFiles()
    {
        _server.Put("CONTEUDOS/Cat/Prog/fica.mp3", "1");
        var removed = _server.Put("CONTEUDOS/Cat/Prog/sai.mp3", "2");
        // The first run downloads and indexes both files. Then a file of the user's own is added
        // locally and sai.mp3 is removed from the server.
        await RunAsync(new[] { "Cat" }, deleteRemoved: true);
        var own = Path.Combine(_destination, "Cat", "Prog", "meu.txt");
        File.WriteAllText(own, "do usuário");
        File.Delete(removed);

        // Only sai.mp3 is both in the index and gone from the server, so it is the one deletion.
        // meu.txt was never indexed and stays.
        var result = await RunAsync(new[] { "Cat" }, deleteRemoved: true);

        Assert.Equal(1, result.Deleted);
        Assert.False(File.Exists(Path.Combine(_destination, "Cat", "Prog", "sai.mp3")));
        Assert.True(File.Exists(Path.Combine(_destination, "Cat", "Prog", "fica.mp3")));
        Assert.True(File.Exists(own));
        // The deleted file's line is dropped from the index as well.
        Assert.DoesNotContain(File.ReadAllLines(IndexPath), l => l.EndsWith("sai.mp3"));
    }
}
