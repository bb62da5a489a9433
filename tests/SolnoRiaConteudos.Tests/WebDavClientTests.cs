/*
 * Exercises WebDavClient against a StubServer. CheckLoginAsync gives null on success and a
 * Portuguese message on failure, ListAsync gives direct children only, and DownloadAsync resumes
 * from an existing .part file.
 */
using SolnoRia.Conteudos.Core;

namespace SolnoRia.Conteudos.Tests;

public sealed class WebDavClientTests
{
    [Fact]
    public async Task CheckLogin_TellsRightWrongAndUnreachable()
    {
        using var server = new StubServer();
        using var right = server.Client();
        using var wrong = server.Client("senha-errada");
        // Nothing listens on loopback port 1, so this client fails to connect instead of failing
        // to log in.
        using var nowhere = new WebDavClient(new Uri("http://127.0.0.1:1"), StubServer.User, StubServer.Password);

        Assert.Null(await right.CheckLoginAsync());
        Assert.Equal("Usuário ou senha incorretos.", await wrong.CheckLoginAsync());
        // Only the start is checked, since more text may follow the fixed message.
        Assert.StartsWith("Não foi possível conectar ao servidor.", await nowhere.CheckLoginAsync());
    }

    [Fact]
    public async Task List_GivesChildrenWithoutTheFolderItself_AndEmptyForMissingFolder()
    {
        using var server = new StubServer();
        server.Put("CONTEUDOS/PROGRAMAS - Manhã/Show A/ep1.mp3", "abc");
        server.Put("CONTEUDOS/FIM DE SEMANA/Show C/ep3.mp3", "abc");
        server.Put("CONTEUDOS/leia.txt", "12345");
        using var client = server.Client();

        var entries = await client.ListAsync("CONTEUDOS");

        // Ordinal order puts the uppercase folder names before the lowercase "leia.txt".
        Assert.Equal(new[] { "FIM DE SEMANA", "PROGRAMAS - Manhã", "leia.txt" }, entries.Select(e => e.Name).Order(StringComparer.Ordinal));
        Assert.True(entries.Single(e => e.Name == "PROGRAMAS - Manhã").IsDirectory);
        var file = entries.Single(e => e.Name == "leia.txt");
        // Path is given relative to the server root, and Size 5 is the byte count of "12345".
        Assert.Equal(("CONTEUDOS/leia.txt", false, 5L), (file.Path, file.IsDirectory, file.Size));
        // A folder that does not exist yields an empty list rather than an exception.
        Assert.Empty(await client.ListAsync("CONTEUDOS/NAO EXISTE"));
    }

    [Fact]
    public async Task Download_ResumesFromExistingPart()
    {
        using var server = new StubServer();
        // 5000 characters cycling through a to z; all are ASCII, so the byte count equals the
        // character count.
        var content = string.Concat(Enumerable.Range(0, 5000).Select(i => (char)('a' + i % 26)));
        server.Put("CONTEUDOS/Cat/Prog/longo.mp3", content);
        using var client = server.Client();
        var entry = (await client.ListFilesRecursiveAsync("CONTEUDOS/Cat")).Single();
        var local = Path.Combine(Directory.CreateTempSubdirectory().FullName, "longo.mp3");
        // A 1200-byte partial file is already present, so the first reported position must be
        // 1200. The finished file must match in full, and the .part file must be gone.
        File.WriteAllText(local + ".part", content[..1200]);
        var positions = new List<long>();

        await client.DownloadAsync(entry, local, positions.Add);

        Assert.Equal(1200, positions[0]);
        Assert.Equal(content, File.ReadAllText(local));
        Assert.False(File.Exists(local + ".part"));
    }
}
