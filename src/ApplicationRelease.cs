/*
 * Loads the embedded update configuration, downloads a release manifest over HTTPS within size and
 * redirect limits, checks its Ed25519 signature and turns its fields into an ApplicationRelease.
 * ApplicationFeed.Latest fetches the bytes and hands them to ApplicationRelease.Read, which
 * validates the build configuration again before anything else. Every URL check goes through
 * ApplicationBuild.SafeUrl, which adds host, port and query rules on top of
 * HttpArtifactSource.SafeUrl.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Net;
using System.Net.Http;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace VelveVio;

internal record ApplicationBuild(string Channel, string ManifestUrl, string PublicKey) {
	/// <summary>
	/// Validate rejects this key on the production channel.
	/// </summary>
	internal const string TestKey = "vCJc97Yoasr8FKheMjfwqRgZ+RrF4h/xxJV2H/0QyRM=";
	public static string Version => typeof(ApplicationBuild).Assembly.GetName().Version is {} v
		? $"{v.Major}.{v.Minor}.{v.Build}" : "0.0.0";
	/// <summary>
	/// A missing resource returns null. A resource that is present but invalid throws.
	/// </summary>
	public static ApplicationBuild? Load() {
		using var s = typeof(ApplicationBuild).Assembly.GetManifestResourceStream("application-update.json");
		if (s == null) return null;
		var b = JsonSerializer.Deserialize<ApplicationBuild>(s, Storage.Json)!;
		b.Validate();
		return b;
	}
	public void Validate() {
		// The key must decode to exactly 32 bytes, the Ed25519 public key size. Text that is not
		// base64 throws FormatException here, not InvalidDataException.
		if (!(Channel is "staging" or "production") || Convert.FromBase64String(PublicKey).Length != 32)
			throw new InvalidDataException("Canale update non configurato.");
		if (Channel == "production" && PublicKey == TestKey)
			throw new InvalidDataException("Chiave TEST vietata in Production.");
		SafeUrl(ManifestUrl);
		// The path must sit under the channel's own folder. For example, a staging config must use
		// /releases/staging/…, so a path under /releases/production/ fails.
		if (!new Uri(ManifestUrl).AbsolutePath.StartsWith("/releases/" + Channel + "/", StringComparison.Ordinal))
			throw new InvalidDataException("Endpoint di un altro canale.");
	}
	public static Uri SafeUrl(string value) {
		var u = HttpArtifactSource.SafeUrl(value);
		// Hosts are compared in IdnHost (ASCII) form. Any port other than 443, or any query
		// string, is refused.
		if (!string.Equals(u.IdnHost, "updates.example", StringComparison.Ordinal)
			|| u.Port != 443 || u.Query != "")
			throw new InvalidDataException("Origine update non autorizzata.");
		return u;
	}
}
internal record ApplicationPackage(string Url, long Size, string Sha256);
internal sealed record ApplicationRelease(
	string Raw, string Channel, string Version, long Sequence,
	ApplicationPackage Installer, string LauncherHash, ApplicationPackage Components, bool Available = true
) {
	public Artifact DownloadArtifact => new("application", Version, "TeltedorSetup.exe", "Launcher",
		Installer.Size, Installer.Size, Installer.Sha256, Installer.Url);
	public static System.Version ParseVersion(string value) {
		// Each part is 0 or up to four digits with no leading zero, so "1.02.3" and "10000.0.0"
		// fail before Version.Parse runs.
		if (!Regex.IsMatch(value, @"^(0|[1-9]\d{0,3})\.(0|[1-9]\d{0,3})\.(0|[1-9]\d{0,3})$"))
			throw new InvalidDataException("Versione applicazione non valida.");
		return System.Version.Parse(value);
	}
	public static ApplicationRelease Read(string raw, ApplicationBuild config, bool checkExpiry = true) {
		config.Validate();
		// The limit counts UTF-8 bytes, not characters, and it is checked before parsing.
		if (Encoding.UTF8.GetByteCount(raw) > 100_000) throw new InvalidDataException("Manifest troppo grande.");
		using var doc = JsonDocument.Parse(raw);
		var payload = doc.RootElement.GetProperty("payload");
		using (var ms = new MemoryStream()) {
			// The writer must be disposed, which flushes it, before ToArray. The signature is
			// checked over the bytes Release.Canonical writes for payload, not over the raw text.
			using (var w = new Utf8JsonWriter(ms))
				Release.Canonical(w, payload);
			var bytes = ms.ToArray();
			var verifier = new Ed25519Signer();
			verifier.Init(false, new Ed25519PublicKeyParameters(Convert.FromBase64String(config.PublicKey), 0));
			verifier.BlockUpdate(bytes, 0, bytes.Length);
			if (!verifier.VerifySignature(Convert.FromBase64String(doc.RootElement.GetProperty("signature").GetString()!)))
				throw new InvalidDataException("Firma release non valida.");
		}
		string S(string key) => payload.GetProperty(key).GetString()!;
		// These field checks run only after the signature has passed.
		if (payload.GetProperty("schema").GetInt32() != 1 || S("kind") != "teltedor-application"
			|| S("channel") != config.Channel) throw new InvalidDataException("Release di un altro canale o schema.");
		var version = S("version");
		ParseVersion(version);
		// Example: minimumVersion 2.0.0 with version 1.9.0 throws. A minimum equal to the version
		// is accepted.
		if (ParseVersion(S("minimumVersion")) > ParseVersion(version))
			throw new InvalidDataException("Versione minima non valida.");
		var expires = payload.GetProperty("expiresUtc").GetDateTimeOffset();
		// With checkExpiry false, an expired manifest is still read. The date must parse either
		// way.
		if (checkExpiry && expires <= DateTimeOffset.UtcNow)
			throw new InvalidDataException("Manifest update scaduto.");
		ApplicationPackage Package(string name, long limit) {
			var p = payload.GetProperty(name);
			var package = new ApplicationPackage(p.GetProperty("url").GetString()!,
				p.GetProperty("size").GetInt64(), p.GetProperty("sha256").GetString()!);
			ApplicationBuild.SafeUrl(package.Url);
			if (package.Size <= 0 || package.Size > limit || !HashValid(package.Sha256))
				throw new InvalidDataException("Metadati package non validi.");
			return package;
		}
		// The installer may be up to 512 << 20 = 536,870,912 bytes, while components are capped at
		// 100,000 bytes.
		var installer = Package("installer", 512L << 20);
		var components = Package("components", 100_000);
		var hash = payload.GetProperty("launcher").GetProperty("sha256").GetString()!;
		var sequence = payload.GetProperty("sequence").GetInt64();
		if (sequence < 1 || !HashValid(hash)) throw new InvalidDataException("Identità release non valida.");
		// A missing "available" property counts as true. A present non-boolean value throws.
		var available = !payload.TryGetProperty("available", out var a) || a.GetBoolean();
		return new ApplicationRelease(raw, config.Channel, version, sequence, installer, hash, components, available);
	}
	static bool HashValid(string hash) => Regex.IsMatch(hash, "^[a-f0-9]{64}$");
}
internal sealed class ApplicationFeed(ApplicationBuild config,
	HttpClient? testClient = null, TimeSpan? testTimeout = null) {
	/// <summary>
	/// One client is shared by every feed. Redirects and decompression are off, and the timeout
	/// comes from the linked token instead.
	/// </summary>
	static readonly HttpClient Client = new(new HttpClientHandler {
		AllowAutoRedirect = false, AutomaticDecompression = DecompressionMethods.None
	}) { Timeout = Timeout.InfiniteTimeSpan };
	public async Task<ApplicationRelease> Latest(CancellationToken ct) {
		using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
		cts.CancelAfter(testTimeout ?? TimeSpan.FromSeconds(30));
		using var request = new HttpRequestMessage(HttpMethod.Get, ApplicationBuild.SafeUrl(config.ManifestUrl));
		// Only identity encoding is requested, and any response with a Content-Encoding is
		// rejected below.
		request.Headers.TryAddWithoutValidation("Accept-Encoding", "identity");
		using var response = await (testClient ?? Client).SendAsync(request, cts.Token);
		// Because auto-redirect is off, a 3xx reply arrives here, and its Location header is
		// refused.
		if (response.Headers.Location != null) throw new InvalidDataException("Redirect update rifiutato.");
		response.EnsureSuccessStatusCode();
		// The final request URI is checked again against the same origin rules.
		ApplicationBuild.SafeUrl(response.RequestMessage!.RequestUri!.AbsoluteUri);
		if (response.Content.Headers.ContentEncoding.Count != 0 || (response.Content.Headers.ContentLength ?? -1) > 100_000)
			throw new InvalidDataException("Manifest HTTP non valido.");
		await using var input = await response.Content.ReadAsStreamAsync(cts.Token);
		using var output = new MemoryStream();
		var bytes = ArrayPool<byte>.Shared.Rent(8192);
		try {
			while (true) {
				var read = await input.ReadAsync(bytes, cts.Token);
				if (read == 0) break;
				// The check runs before the write, so the buffer never passes 100,000 bytes even
				// when Content-Length is missing or wrong.
				if (output.Length + read > 100_000) throw new InvalidDataException("Manifest HTTP troppo grande.");
				await output.WriteAsync(bytes.AsMemory(0, read), cts.Token);
			}
		} finally { ArrayPool<byte>.Shared.Return(bytes); }
		// Read checks the byte size again and runs all signature and field checks on this text.
		var raw = Encoding.UTF8.GetString(output.ToArray());
		return ApplicationRelease.Read(raw, config);
	}
}
