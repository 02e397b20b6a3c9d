/*
 * Reads a signed JSON build identity, checks its Ed25519 signature over the payload, then checks
 * the payload's schema, kind, channel, version, hashes, sizes, component URL and data schema
 * before building the record. Verify then compares an executable's length, SHA-256 and file
 * version against that record. The other records only hold state and inventory data.
 */
using System.Diagnostics;
using System.Buffers;
using System.Buffers.Binary;
using System.IO.Compression;
using System.Net.Sockets;
using System.Net.Http.Json;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;

namespace VelveVio;

internal record BuildIdentity(string Raw, string Version, string LauncherHash, long LauncherSize, ApplicationPackage Components, string DataSchema, string Validation) {
	/// <summary>
	/// Uses the first 16 of the 64 hex characters of the launcher hash, e.g. version 1.2.3 with
	/// hash "ab12…" gives "1.2.3-ab12…" with 16 hash characters.
	/// </summary>
	public string Key => $"{Version}-{LauncherHash[..16]}";
	public static BuildIdentity Read(string raw, ApplicationBuild config) {
		config.Validate();
		// The limit counts UTF-8 bytes, not characters, and is checked before any parsing.
		if (Encoding.UTF8.GetByteCount(raw) > 100_000) throw new InvalidDataException("Identità applicazione troppo grande.");
		using var document = JsonDocument.Parse(raw);
		var root = document.RootElement;
		var payload = root.GetProperty("payload");
		string Text(string name) => payload.GetProperty(name).GetString()!;
		using var canonical = new MemoryStream();
		// The signature covers the bytes Release.Canonical writes for the payload, not the raw
		// text of the file.
		using (var writer = new Utf8JsonWriter(canonical)) Release.Canonical(writer, payload);
		var verifier = new Org.BouncyCastle.Crypto.Signers.Ed25519Signer();
		verifier.Init(false, new Org.BouncyCastle.Crypto.Parameters.Ed25519PublicKeyParameters(Convert.FromBase64String(config.PublicKey), 0));
		var bytes = canonical.ToArray(); verifier.BlockUpdate(bytes, 0, bytes.Length);
		// No payload field is used until the signature passes; a bad signature throws.
		if (!verifier.VerifySignature(Convert.FromBase64String(root.GetProperty("signature").GetString()!))) throw new InvalidDataException("Identità applicazione non firmata correttamente.");
		if (payload.GetProperty("schema").GetInt32() != 1 || Text("kind") != "teltedor-build" || Text("channel") != config.Channel) throw new InvalidDataException("Identità applicazione incompatibile.");
		var version = Text("version"); ApplicationRelease.ParseVersion(version);
		var launcherHash = Text("launcherSha256"); var launcherSize = payload.GetProperty("launcherSize").GetInt64();
		var component = payload.GetProperty("components");
		var package = new ApplicationPackage(component.GetProperty("url").GetString()!, component.GetProperty("size").GetInt64(), component.GetProperty("sha256").GetString()!);
		ApplicationBuild.SafeUrl(package.Url);
		// Launcher size must be 1 byte to 512 MiB, and the component package 1 to 100,000 bytes.
		if (!HashValid(launcherHash) || !HashValid(package.Sha256) || launcherSize is < 1 or > 512L * 1024L * 1024L || package.Size is < 1 or > 100_000) throw new InvalidDataException("Identità applicazione non valida.");
		if (Text("userDataSchema") != "teltedor-local-v1") throw new InvalidDataException("Aggiornamento dati non compatibile con il ripristino.");
		// A missing "validation" field means "normal"; "reject-after-health" is accepted only on
		// the staging channel.
		var validation = payload.TryGetProperty("validation", out var validationElement) ? validationElement.GetString()! : "normal";
		if (validation is not ("normal" or "reject-after-health") || (validation == "reject-after-health" && config.Channel != "staging")) throw new InvalidDataException("Validazione release non supportata.");
		return new(raw, version, launcherHash, launcherSize, package, Text("userDataSchema"), validation);
	}
	/// <summary>
	/// Accepts only 64 lowercase hex characters, so an uppercase hash fails.
	/// </summary>
	public static bool HashValid(string s) => System.Text.RegularExpressions.Regex.IsMatch(s, "^[a-f0-9]{64}$");
	public static BuildIdentity Load(string directory, ApplicationBuild config) => Read(File.ReadAllText(Storage.Under(directory, "application-identity.json")), config);
	public async Task Verify(string executable, CancellationToken ct = default) {
		// The length check runs first, so a file of the wrong size fails without being hashed.
		if (new FileInfo(executable).Length != LauncherSize || await Storage.Hash(executable, null, ct) != LauncherHash) throw new InvalidDataException("File applicazione non corrispondente alla release firmata.");
		var info = FileVersionInfo.GetVersionInfo(executable);
		if ($"{info.FileMajorPart}.{info.FileMinorPart}.{info.FileBuildPart}" != Version) throw new InvalidDataException("Versione applicazione inattesa.");
	}
}

/// <summary>
/// A fresh state has no keys or versions, UpdateState "uninitialized" and zero healthy launches.
/// </summary>
internal record SafetyState(
	string? CurrentKey = null,
	string? CurrentVersion = null,
	string? CandidateVersion = null,
	string? LastKnownGoodKey = null,
	string? LastKnownGoodVersion = null,
	string? PreviousKey = null,
	string? PreviousVersion = null,
	string UpdateState = "uninitialized",
	DateTimeOffset? LastSuccessfulLaunch = null,
	DateTimeOffset? LastSuccessfulEngineHealth = null,
	DateTimeOffset? HealthySince = null,
	int HealthyLaunches = 0);

internal record SnapshotInventory(string Version, string LauncherHash, Dictionary<string, string> Files, DateTimeOffset ValidatedUtc);
internal record FailedTarget(string Version, long Sequence, string PackageHash);
