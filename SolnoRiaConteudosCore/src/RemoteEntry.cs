/*
 * Describes one entry from a remote listing, and an exception for failed WebDAV operations that
 * can carry an HTTP status.
 */
using System.Net;

namespace SolnoRia.Conteudos.Core;

public sealed record RemoteEntry(string Path, bool IsDirectory, long Size, DateTimeOffset? Modified, string? ETag)
{
    /// <summary>
    /// Takes the text after the last slash, so "a/b.mp3" gives "b.mp3" and "a/b/" gives an empty
    /// name.
    /// </summary>
    public string Name => Path.Contains('/') ? Path[(Path.LastIndexOf('/') + 1)..] : Path;
}

public sealed class WebDavException : Exception
{
    public WebDavException(string message, HttpStatusCode? status = null, Exception? inner = null)
        : base(message, inner) { Status = status; }
    public HttpStatusCode? Status { get; }
}
