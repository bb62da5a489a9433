/*
 * Runs the bash WebDAV script over a temporary folder on a free loopback port, so tests can drive
 * WebDavClient and SyncEngine over real HTTP. The constructor starts the script and blocks until
 * the port accepts connections. Put seeds files with a fixed write time, and Client builds a
 * client for the fixed account. Dispose kills the process and deletes the folder.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using SolnoRia.Conteudos.Core;

namespace SolnoRia.Conteudos.Tests;

/// <summary>The Nextcloud stand-in (stubs/nextcloud-webdav.sh) over a temporary folder, on a free loopback port.</summary>
public sealed class StubServer : IDisposable
{
    public const string User = "radio";
    public const string Password = "senha-certa";
    private readonly Process _process;

    public StubServer()
    {
        // Binding to port 0 makes the OS pick a free port, which is read back and then released so
        // the script can bind it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        // The script path, served folder, account and port each go in as separate ArgumentList
        // entries, so a folder path with spaces stays one argument.
        _process = Process.Start(new ProcessStartInfo("bash")
        {
            ArgumentList = { Script(), Folder, User, Password, port.ToString() },
            RedirectStandardError = true, RedirectStandardOutput = true,
        })!;
        // Draining both redirected streams asynchronously keeps the script from blocking on a full
        // pipe.
        _process.BeginErrorReadLine();
        _process.BeginOutputReadLine();
        Url = new Uri($"http://127.0.0.1:{port}");

        // Tries to connect every 100 ms and returns on the first success. Once 15 seconds pass or
        // the script exits, the filter stops matching and the SocketException propagates instead
        // of looping forever.
        var deadline = DateTime.UtcNow.AddSeconds(15);
        while (true)
        {
            try { using var probe = new TcpClient("127.0.0.1", port); return; }
            catch (SocketException) when (DateTime.UtcNow < deadline && !_process.HasExited) { Thread.Sleep(100); }
        }
    }

    /// <summary>
    /// Auto-property initializers run before the constructor body, so Folder already exists when it
    /// is passed to the script.
    /// </summary>
    public string Folder { get; } = Directory.CreateTempSubdirectory("stub-nextcloud").FullName;
    public Uri Url { get; }

    public WebDavClient Client(string password = Password) => new(Url, User, password);

    /// <summary>Writes a file in the served folder, with a fixed time so that kept times can be checked.</summary>
    public string Put(string path, string content)
    {
        var file = Path.Combine(Folder, path);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, content);
        File.SetLastWriteTimeUtc(file, new DateTime(2026, 3, 1, 12, 0, 0, DateTimeKind.Utc));
        return file;
    }

    /// <summary>stubs/nextcloud-webdav.sh, found upwards from the test's output folder.</summary>
    private static string Script()
    {
        // Climbs parent folders from the test output folder. If no ancestor holds the script, dir
        // becomes null at the root and the loop throws.
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); ; dir = dir.Parent!)
        {
            var script = Path.Combine(dir.FullName, "stubs", "nextcloud-webdav.sh");
            if (File.Exists(script)) return script;
        }
    }

    public void Dispose()
    {
        // Waits for the process to exit before deleting the folder, so the deletion does not
        // overlap the running script.
        _process.Kill();
        _process.WaitForExit();
        Directory.Delete(Folder, recursive: true);
    }
}
