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
