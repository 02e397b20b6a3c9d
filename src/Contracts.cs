using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace VelveVio;

/// <summary>
/// Components holds one string value per string key, with keys and values set by the code that
/// writes the state.
/// </summary>
internal record InstallState(string ActiveVersion, string Status, DateTimeOffset InstalledAt, string Transaction, Dictionary<string, string> Components);
internal record Journal(string Id, List<string> Targets);
/// <summary>
/// Pairing the process id with its start ticks keeps a reused id from matching a different process.
/// </summary>
internal record EngineIdentity(int Pid, long StartTicks);
/// <summary>
/// Written next to an extracted component: the archive hash, the transaction that wrote it and the
/// SHA-256 of every file it installed, keyed by relative path.
/// </summary>
internal record Receipt(string Hash, string Transaction, Dictionary<string, string> Files);
internal record Update(string State, int Percent, string Message);
