using System.Collections.Concurrent;
using System.Diagnostics;

namespace SolnoRia.Conteudos.Core;

/// <summary>
/// Compares local copies with a recursive WebDAV listing of the chosen scopes, downloads only
/// mismatches and tracks managed local paths in a line-per-path index file.
/// </summary>
public sealed class SyncEngine
{
    private readonly WebDavClient _client;
    private readonly string _indexPath;

    public SyncEngine(WebDavClient client, string indexPath)
    {
        _client = client; _indexPath = indexPath;
    }

    // ---- o índice local: os caminhos locais que este sync gerencia ----
    private HashSet<string> LoadIndex()
    {
        // A missing index means nothing is managed yet, so removal mirroring has nothing to delete
        // on the first run.
        if (!File.Exists(_indexPath))
            return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        return File.ReadAllLines(_indexPath).Where(l => l.Length > 0)
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }
    private void SaveIndex(HashSet<string> index)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_indexPath)!);
        // Sorted output keeps the index file stable between runs when its contents are unchanged.
        File.WriteAllLines(_indexPath, index.OrderBy(x => x, StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Um arquivo precisa baixar se não existe local ou se o tamanho/data difere do servidor.
    /// Comparar tamanho+mtime evita re-baixar o catálogo inteiro a cada rodada.
    /// </summary>
    public static bool NeedsDownload(RemoteEntry remote, string localPath)
    {
        var fi = new FileInfo(localPath);
        if (!fi.Exists) return true;
        if (fi.Length != remote.Size) return true;
        // sem data do servidor, confia no tamanho
        if (remote.Modified is null) return false;
        // Times within two seconds count as equal, to absorb timestamp rounding on the local file
        // system; 10:00:01.5 against 10:00:03 still matches.
        return Math.Abs((fi.LastWriteTimeUtc - remote.Modified.Value.UtcDateTime).TotalSeconds) > 2.0;
    }

    /// <summary>
    /// Onde o arquivo cai localmente: a hierarquia do servidor é preservada a partir da raiz
    /// escolhida (RootPath → destino).
    /// </summary>
    public static string LocalPathOf(string destinationRoot, string remoteRoot, string remotePath)
    {
        var rel = remotePath;
        var prefix = remoteRoot.Trim('/') + "/";
        // Ordinal match on root plus slash: with root "/media/", "media/Filmes/a.mkv" becomes
        // "Filmes/a.mkv"; paths outside the root stay whole.
        if (rel.StartsWith(prefix, StringComparison.Ordinal)) rel = rel[prefix.Length..];
        // higieniza cada segmento contra caracteres que o NTFS rejeita (': * ? " < > |')
        var parts = rel.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(SafeName);
        // Empty segments are dropped, so doubled or trailing slashes never produce empty folder
        // names.
        return Path.Combine(new[] { destinationRoot }.Concat(parts).ToArray());
    }

    /// <summary>
    /// Nomes únicos para a raiz achatada: nomes repetidos ganham como prefixo o nome da
    /// pasta-pai no servidor.
    /// </summary>
    public static Dictionary<string, string> FlatNames(IEnumerable<RemoteEntry> files)
    {
        var all = files.ToList();
        // Groups on the sanitized name case-insensitively, since "A.mp3" and "a.mp3" would collide
        // in one folder.
        var duplicateGroups = all
            .GroupBy(f => SafeName(f.Name), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);
        var names = new Dictionary<string, string>();
        foreach (var file in all)
        {
            var name = SafeName(file.Name);
            if (duplicateGroups[name] > 1)
            {
                var parts = file.Path.Split('/', StringSplitOptions.RemoveEmptyEntries);
                // A top-level file has no parent, giving the name " - file"; two parents with the
                // same name can still collide.
                var parent = parts.Length >= 2 ? parts[^2] : "";
                name = SafeName($"{parent} - {file.Name}");
            }
            // Keyed by remote path, so a path listed twice keeps only its last name.
            names[file.Path] = name;
        }
        return names;
    }

    private static string SafeName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Trailing dots and spaces are stripped because Windows drops them silently, which would
        // make two names map to one file.
        return new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray()).TrimEnd('.', ' ');
    }

    /// <summary>
    /// Sincroniza as categorias escolhidas para o destino, REAPROVEITANDO o que já existe.
    /// É o coração do "só atualiza os incompatíveis": arquivo igual é pulado, os outros baixam,
    /// e (opcional) o que foi removido do servidor sai do destino também.
    /// </summary>
    public async Task<SyncResult> RunAsync(SyncOptions options, IProgress<SyncProgress>? progress = null,
        CancellationToken ct = default)
    {
        var started = Stopwatch.StartNew();
        var result = new SyncResult();
        // Loaded before the try so the finally block can always save it, even after cancellation.
        var index = LoadIndex();

        try
        {
            progress?.Report(new SyncProgress("Consultando o servidor…", null, 0, 0, 0, 0, 0));
            // Só as categorias e as pastas de programação marcadas entram, sem repetição.
            var remoteFiles = new List<RemoteEntry>();
            // The union is distinct, so a folder picked both as category and program folder is
            // listed only once.
            var scopes = options.Categories.Concat(options.ProgramFolders).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            foreach (var scope in scopes)
            {
                ct.ThrowIfCancellationRequested();
                try
                {
                    // A failed scope is recorded as a failure, and that failure later blocks
                    // removal mirroring for the whole run.
                    remoteFiles.AddRange(await _client.ListFilesRecursiveAsync(options.RemoteRoot.Trim('/') + "/" + scope, ct));
                }
                catch (WebDavException ex)
                {
                    // uma pasta ausente não derruba o resto — reporta e segue
                    result.Failures.Add(new SyncFailure(scope, ex.Message));
                }
            }

            // decide o que falta: o que já existe e bate de tamanho/data fica de fora (cache)
            var todo = new List<(RemoteEntry E, string Local)>();
            var wanted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Raiz achatada: todos os arquivos da biblioteca vão para uma pasta só, com nome
            // único — sem isso um player recursivo contaria os mesmos arquivos dobrado.
            var flatNames = options.Flat ? FlatNames(remoteFiles) : null;
            foreach (var f in remoteFiles)
            {
                var local = options.Flat
                    ? Path.Combine(options.DestinationRoot, SafeName(options.FlatFolderName), flatNames![f.Path])
                    : LocalPathOf(options.DestinationRoot, options.RemoteRoot, f.Path);
                wanted.Add(local);
                if (NeedsDownload(f, local)) todo.Add((f, local));
                else result.UpToDate++;
            }

            var totalBytes = todo.Sum(t => t.E.Size);
            long doneBytes = 0; int doneFiles = 0; string current = "";
            var clock = Stopwatch.StartNew();
            // Speed stays zero during the first second to avoid wild values from tiny elapsed
            // times.
            void Report(string phase) => progress?.Report(new SyncProgress(phase, current, totalBytes,
                Interlocked.Read(ref doneBytes), todo.Count, Volatile.Read(ref doneFiles),
                clock.Elapsed.TotalSeconds > 1 ? Interlocked.Read(ref doneBytes) / clock.Elapsed.TotalSeconds : 0));

            Report(todo.Count == 0 ? "Tudo em dia." : $"Baixando {todo.Count} arquivo(s)…");

            // baixa em paralelo (até 6 em paralelo)
            var failures = new ConcurrentBag<SyncFailure>();
            var downloaded = 0;
            // Progresso pela posição de cada arquivo em andamento: em arquivos grandes, contar só
            // os bytes já concluídos dava a impressão de travado.
            var positions = new ConcurrentDictionary<string, long>();
            // Parallelism is clamped to 1..6; zero or negative settings become 1.
            await Parallel.ForEachAsync(todo, new ParallelOptions
            {
                MaxDegreeOfParallelism = Math.Clamp(options.Parallel, 1, 6), CancellationToken = ct
            }, async (item, token) =>
            {
                try
                {
                    current = item.E.Name;
                    await _client.DownloadAsync(item.E, item.Local,
                        position => { lock (positions) { positions[item.E.Path] = position; Interlocked.Exchange(ref doneBytes, positions.Values.Sum()); } Report("Baixando…"); }, token);
                    Interlocked.Increment(ref downloaded);
                }
                catch (Exception ex) when (ex is WebDavException or IOException or UnauthorizedAccessException)
                {
                    failures.Add(new SyncFailure(item.E.Path, ex.Message));
                }
                finally { Interlocked.Increment(ref doneFiles); }
            });

            result.Downloaded = downloaded;
            // Counts any target that now exists, including files whose download failed after
            // leaving a partial file.
            result.Bytes = todo.Where(t => File.Exists(t.Local)).Sum(t => t.E.Size);
            foreach (var f in failures) result.Failures.Add(f);
            // O índice passa a listar tudo que este sync trouxe ou já encontrou em dia.
            index.UnionWith(wanted.Where(File.Exists));

            // espelha remoção: só entre as pastas que ESTE sync gerencia, nunca apaga o resto do PC
            if (options.DeleteRemoved && result.Failures.Count == 0)
            {
                // Numa raiz achatada, a pasta gerida é a pasta achatada — não a raiz inteira,
                // que contém outras pastas que o dono criou.
                var managed = options.Flat
                    ? new[] { Path.Combine(options.DestinationRoot, SafeName(options.FlatFolderName)) }
                    : scopes.Select(scope => Path.GetDirectoryName(
                        LocalPathOf(options.DestinationRoot, options.RemoteRoot, options.RemoteRoot.Trim('/') + "/" + scope + "/_"))!)
                        .ToArray();
                foreach (var folder in managed)
                {
                    // Only paths recorded in the index are candidates, and the separator suffix
                    // stops "Filmes" from matching "Filmes2".
                    foreach (var local in index.Where(f => f.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                                                           && !wanted.Contains(f)).ToList())
                    {
                        // A file already gone is still removed from the index and counted as
                        // deleted.
                        try { if (File.Exists(local)) File.Delete(local); index.Remove(local); result.Deleted++; }
                        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* em uso ou protegido: fica para a próxima rodada */ }
                    }
                }
            }
            progress?.Report(new SyncProgress("Concluído.", null, totalBytes, doneBytes, todo.Count, doneFiles, 0));
        }
        catch (OperationCanceledException) { result.Cancelled = true; }
        finally
        {
            // The index is written back even when cancelled or failed, keeping deletions already
            // done.
            SaveIndex(index);
            started.Stop(); result.Elapsed = started.Elapsed;
        }
        return result;
    }
}
