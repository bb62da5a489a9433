using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Xml.Linq;

namespace SolnoRia.Conteudos.Core;

/// <summary>
/// Cliente WebDAV mínimo para a raiz de mídia do Nextcloud. Só faz o que o motor precisa: autenticar
/// (um PROPFIND na própria pasta), listar uma pasta com mtime, percorrer a árvore inteira e baixar
/// um arquivo por streaming. Sem upload — a mídia só desce — e sem bibliotecas novas: http, XML nativo.
/// </summary>
public sealed class WebDavClient : IDisposable
{
    private readonly HttpClient _http;
    private readonly Uri _root;
    private readonly string _rootPath;

    public WebDavClient(Uri server, string user, string password, HttpMessageHandler? handler = null)
    {
        var baseUri = server.ToString().TrimEnd('/');

        // A raiz esperada do WebDAV do Nextcloud: {server}/remote.php/dav/files/{user}/
        _root = new Uri(baseUri + "/remote.php/dav/files/" + Uri.EscapeDataString(user) + "/");
        _rootPath = _root.AbsolutePath;

        // An injected handler is left undisposed so the caller can reuse it across clients.
        _http = handler is null ? new HttpClient() : new HttpClient(handler, disposeHandler: false);

        // Mídia pode ser grande: o tempo limite é o da conexão, não o do conteúdo inteiro.
        _http.Timeout = TimeSpan.FromMinutes(30);
        _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(
            "Basic", Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(user + ":" + password)));
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("SolnoRiaConteudos/1.0");
    }

    // ---- urls ----

    /// <summary>
    /// Cada segmento do caminho é escapado sozinho e os separadores ficam crus. Escapar a string
    /// inteira codificaria "/" também e o servidor trataria a pasta como um nome só.
    /// </summary>
    private Uri UrlOf(string path)
    {
        var escaped = string.Join('/',
            path.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.EscapeDataString));
        // The trailing "/" marks a collection. Without it, the relative Uri would replace the last
        // segment of the root instead of appending to it. An empty path resolves to the root
        // itself.
        return new Uri(_root, escaped.Length == 0 ? string.Empty : escaped + "/");
    }

    /// <summary>
    /// Files get no trailing slash, unlike UrlOf, since a GET on "name/" would address a
    /// collection.
    /// </summary>
    private Uri FileUrlOf(string path) =>
        new(_root, string.Join('/',
            path.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.EscapeDataString)));

    // ---- login ----

    /// <summary>
    /// Autentica com um PROPFIND Depth 0 na própria raiz e devolve null quando deu certo ou a causa em
    /// português do que está errado.
    /// </summary>
    public async Task<string?> CheckLoginAsync(CancellationToken ct = default)
    {
        try
        {
            using var request = new HttpRequestMessage(new HttpMethod("PROPFIND"), _root);
            request.Headers.Add("Depth", "0");
            using var response = await _http.SendAsync(request, ct);

            return response.StatusCode switch
            {
                HttpStatusCode.OK or HttpStatusCode.MultiStatus => null,
                HttpStatusCode.Unauthorized => "Usuário ou senha incorretos.",
                HttpStatusCode.Forbidden => "Acesso negado para este usuário.",
                HttpStatusCode.NotFound => "Servidor encontrado, mas não é um Nextcloud (ou o usuário não existe).",
                _ => $"O servidor respondeu {(int)response.StatusCode}.",
            };
        }
        catch (HttpRequestException e)
        {
            return "Não foi possível conectar ao servidor. Verifique a internet. (" + e.Message + ")";
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            return "O servidor demorou demais para responder.";
        }
    }

    // ---- listagem ----

    private static readonly XNamespace D = "DAV:";

    /// <summary>
    /// Filhos de um diretório (Depth: 1). Pasta inexistente listada como vazio em vez de erro: mídia
    /// renomeada no servidor é algo corriqueiro e o sync o trata como remoção.
    /// </summary>
    public async Task<IReadOnlyList<RemoteEntry>> ListAsync(string path, CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(new HttpMethod("PROPFIND"), UrlOf(path));
        request.Headers.Add("Depth", "1");
        request.Content = new StringContent(
            "<?xml version=\"1.0\"?><d:propfind xmlns:d=\"DAV:\"><d:prop>" +
            "<d:getlastmodified/><d:getcontentlength/><d:getetag/><d:resourcetype/>" +
            "</d:prop></d:propfind>",
            System.Text.Encoding.UTF8, "application/xml");

        HttpResponseMessage response;
        try
        {
            response = await _http.SendAsync(request, ct);
        }
        catch (HttpRequestException e)
        {
            // A timeout surfaces as TaskCanceledException and isn't wrapped here, unlike in
            // CheckLoginAsync.
            throw new WebDavException("Sem conexão com o servidor: " + e.Message, null, e);
        }

        using (response)
        {
            // A 404 becomes an empty list, so callers can't tell a missing folder from an empty
            // one.
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                return Array.Empty<RemoteEntry>();
            }

            // Any 2xx other than 207 is also rejected, since only a multistatus body can be
            // parsed.
            if (response.StatusCode != HttpStatusCode.MultiStatus)
            {
                throw new WebDavException($"O servidor respondeu {(int)response.StatusCode} ao listar '{path}'.",
                    response.StatusCode);
            }

            var xml = XDocument.Parse(await response.Content.ReadAsStringAsync(ct));
            return Parse(xml, path);
        }
    }

    private List<RemoteEntry> Parse(XDocument xml, string listedPath)
    {
        var listed = listedPath.Trim('/');
        var entries = new List<RemoteEntry>();

        foreach (var response in xml.Descendants(D + "response"))
        {
            var href = (string?)response.Element(D + "href");
            if (href is null)
            {
                continue;
            }

            // O href pode vir absoluto (http://host/remote.php/...) ou já só o caminho.
            var path = href.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                ? new Uri(href).AbsolutePath
                : href;
            path = Uri.UnescapeDataString(path);

            // The root is compared unescaped because the href was unescaped above. Comparing an
            // escaped root against it would drop every entry whose user name needs escaping.
            var root = Uri.UnescapeDataString(_rootPath);
            if (!path.StartsWith(root, StringComparison.Ordinal))
            {
                continue; // fora da raiz configurada
            }

            var relative = path[root.Length..].Trim('/');
            // Depth 1 returns the listed folder itself alongside its children. Both sides are
            // trimmed of "/" so "Filmes/" and "/Filmes" still match.
            if (string.Equals(relative, listed, StringComparison.Ordinal))
            {
                continue; // a própria pasta listada
            }

            // Usa o primeiro propstat que traz um prop.
            var prop = response.Elements(D + "propstat")
                .Select(p => p.Element(D + "prop"))
                .FirstOrDefault(p => p is not null);
            if (prop is null)
            {
                continue;
            }

            var isDirectory = prop.Element(D + "resourcetype")?.Element(D + "collection") is not null;
            // A missing or unparsable length leaves size at 0. Directories are forced to 0 below
            // anyway.
            long.TryParse((string?)prop.Element(D + "getcontentlength"), out var size);

            // AssumeUniversal only applies when the string carries no offset. The RFC 1123 dates
            // from getlastmodified already end in GMT.
            DateTimeOffset? modified = DateTimeOffset.TryParse(
                (string?)prop.Element(D + "getlastmodified"),
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal,
                out var mtime) ? mtime : null;

            var etag = ((string?)prop.Element(D + "getetag"))?.Trim('"');

            entries.Add(new RemoteEntry(relative, isDirectory, isDirectory ? 0 : size, modified, etag));
        }

        return entries;
    }

    // ---- leitura recursiva ----

    /// <summary>Desce a árvore inteira coletando só os arquivos. O motor decide o que vale como mídia.</summary>
    public async Task<IReadOnlyList<RemoteEntry>> ListFilesRecursiveAsync(string path,
        CancellationToken ct = default)
    {
        var files = new List<RemoteEntry>();
        var pending = new Stack<string>();
        pending.Push(path);

        // The walk is depth-first using an explicit stack, so deep trees never grow the call
        // stack. File order follows the stack, not the alphabet.
        while (pending.Count > 0)
        {
            ct.ThrowIfCancellationRequested();

            foreach (var entry in await ListAsync(pending.Pop(), ct))
            {
                if (entry.IsDirectory)
                {
                    // A subfolder that disappears mid-walk lists as empty (404), so it contributes
                    // no files and doesn't abort the walk.
                    pending.Push(entry.Path);
                }
                else
                {
                    files.Add(entry);
                }
            }
        }

        return files;
    }

    // ---- download ----

    /// <summary>
    /// Baixa para "{destino}.part" e só move para o destino depois de conferir o tamanho; retoma do fim
    /// do .part com Range quando o servidor aceita, para não baixar de novo um episódio de 2 GB
    /// porque o computador desligou no meio.
    /// </summary>
    public async Task DownloadAsync(RemoteEntry entry, string localPath, Action<long>? onPosition = null,
        CancellationToken ct = default)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(localPath)!);

        var part = localPath + ".part";
        // Any existing .part is treated as a prefix of the same remote file. Nothing here compares
        // the etag.
        var have = File.Exists(part) ? new FileInfo(part).Length : 0L;

        // A .part larger than the remote size can't be a prefix of the current file, so resuming
        // from it would never converge.
        if (have > entry.Size)
        {
            File.Delete(part); // sobra de algo que mudou de tamanho
            have = 0;
        }

        // A size of 0 always triggers a fresh GET, because a listing that lacked getcontentlength
        // also yields 0. The size check after the loop is skipped in that case.
        if (have < entry.Size || entry.Size == 0)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, FileUrlOf(entry.Path));
            if (have > 0)
            {
                request.Headers.Range = new RangeHeaderValue(have, null);
            }

            using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);

            // A 416 means the .part no longer matches what the server will resume from. Deleting
            // it lets the next attempt start over from zero instead of failing the same way
            // forever.
            if (response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
            {
                File.Delete(part);
                throw new WebDavException("O servidor recusou continuar o download; vai recomeçar na próxima tentativa.",
                    response.StatusCode);
            }

            if (!response.IsSuccessStatusCode)
            {
                throw new WebDavException($"O servidor respondeu {(int)response.StatusCode} ao baixar '{entry.Path}'.",
                    response.StatusCode);
            }

            // Appending only on 206 matters: a server that ignores Range answers 200 with the
            // whole file, and appending that to the .part would duplicate the first bytes and fail
            // the size check.
            var append = have > 0 && response.StatusCode == HttpStatusCode.PartialContent;
            if (!append)
            {
                have = 0; // a resposta traz o arquivo inteiro: recomeça
            }

            await using var source = await response.Content.ReadAsStreamAsync(ct);
            await using var target = new FileStream(part,
                append ? FileMode.Append : FileMode.Create,
                FileAccess.Write, FileShare.None, 81920, useAsync: true);

            var position = have;
            onPosition?.Invoke(position);

            var buffer = new byte[81920];
            int read;
            while ((read = await source.ReadAsync(buffer, ct)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read), ct);
                position += read;
                onPosition?.Invoke(position);
            }
        }

        var got = new FileInfo(part).Length;
        if (entry.Size > 0 && got != entry.Size)
        {
            throw new WebDavException($"Download incompleto de '{entry.Name}' ({got} de {entry.Size} bytes).");
        }

        // The move happens only after the length matches, so the destination never holds a
        // truncated file. Overwrite replaces an older local copy in one step.
        File.Move(part, localPath, overwrite: true);

        // Guarda o mtime remoto no arquivo local.
        if (entry.Modified is { } mtime)
        {
            File.SetLastWriteTimeUtc(localPath, mtime.UtcDateTime);
        }
    }

    public void Dispose() => _http.Dispose();
}
