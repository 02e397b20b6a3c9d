using System;
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace VelveVio;

internal interface IArtifactSource
{
    Task<Release> Manifest(CancellationToken ct);
    /// <summary>
    /// The bytes callback is optional, and the destination path is chosen by the caller.
    /// </summary>
    Task Acquire(Artifact artifact, string destination, Action<long>? bytes, CancellationToken ct);
}
/// <summary>
/// Downloads the signed component manifest and the archives it lists over HTTPS; relative URLs
/// resolve against the address it is given.
/// </summary>
internal sealed class HttpArtifactSource(string root, Uri address) : IArtifactSource
{
    public static Uri SafeUrl(string value)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out var u) || u.Scheme != Uri.UriSchemeHttps || u.UserInfo != "" || u.Fragment != "" || u.IdnHost == "")
            throw new InvalidDataException("Indirizzo download non sicuro.");
        return u;
    }
    public async Task<Release> Manifest(CancellationToken ct)
    {
        var path = Storage.Under(root, "Updates/remote-manifest.pending");
        await Download(SafeUrl(address.AbsoluteUri), path, path, 100_000, null, ct);
        return Release.Read(path);
    }
    public Task Acquire(Artifact artifact, string destination, Action<long>? bytes, CancellationToken ct)
        => Download(SafeUrl(new Uri(address, artifact.Url).AbsoluteUri), Storage.Under(root, "Updates/Cache/" + artifact.Hash + ".zip.download"), destination, artifact.Size, bytes, ct);
    /// <summary>
    /// An archive goes to Updates/Cache first and replaces the destination only once it is complete
    /// and no longer than the limit.
    /// </summary>
    async Task Download(Uri url, string partial, string destination, long limit, Action<long>? bytes, CancellationToken ct)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(partial)!);
        using var response = await EngineHost.Client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        if ((response.Content.Headers.ContentLength ?? 0) > limit) throw new InvalidDataException("Download troppo grande.");
        await using (var input = await response.Content.ReadAsStreamAsync(ct))
        await using (var output = File.Create(partial))
        {
            var buffer = new byte[1 << 20]; long total = 0; int n;
            while ((n = await input.ReadAsync(buffer, ct)) > 0)
            {
                total += n; if (total > limit) throw new InvalidDataException("Download troppo grande.");
                await output.WriteAsync(buffer.AsMemory(0, n), ct); bytes?.Invoke(n);
            }
        }
        if (partial != destination) { Directory.CreateDirectory(Path.GetDirectoryName(destination)!); File.Move(partial, destination, true); }
    }
}
/// <summary>
/// A folder that already holds manifest.json and the archives it names, as set up for testing.
/// </summary>
internal sealed class LocalArtifactSource(string folder) : IArtifactSource
{
    public Task<Release> Manifest(CancellationToken ct) => Task.FromResult(Release.Read(Path.Combine(folder, "manifest.json")));
    public async Task Acquire(Artifact artifact, string destination, Action<long>? bytes, CancellationToken ct)
    {
        await using var input = File.OpenRead(Storage.Under(folder, artifact.File)); await using var output = File.Create(destination);
        await input.CopyToAsync(output, ct); bytes?.Invoke(output.Length);
    }
}
internal static class ArtifactSources
{
    /// <summary>
    /// A local source folder wins; otherwise the build's update configuration names the service. With
    /// neither there is no source.
    /// </summary>
    public static IArtifactSource? Create(string root, string? source)
        => source is not null ? new LocalArtifactSource(source) : ApplicationBuild.Load() is { } config ? new HttpArtifactSource(root, new Uri(config.ManifestUrl)) : null;
}
