/*
 * xUnit tests for the launcher's rules: which protocol links are accepted and when they open the
 * studio, refusal of signed documents that were edited or read for another channel, when an update
 * is needed or suppressed, how promotion records the previous good build, which errors count as
 * offline, path containment, handoff de-duplication, and the local bridge's HTTP checks. Shared
 * helpers load the staging build once, read signed fixtures from the harness build's release
 * folder, and fetch the live feed from the staging manifest URL. Tests that keep state use a fresh
 * GUID-named temp directory.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using VelveVio;

namespace VelveVio.Tests;

public class RuleTests
{
    /// <summary>
    /// The null-forgiving operator does not check anything, so a missing build shows up later as a
    /// NullReferenceException where Staging is first used.
    /// </summary>
    static readonly ApplicationBuild Staging = ApplicationBuild.Load()!;
    static string Signed(string relative) => File.ReadAllText(Path.Combine(Harness.Build, "release", relative));
    /// <summary>
    /// Blocks on the download, then parses the feed against Staging so the channel rules apply; an
    /// unreachable server fails the calling test with the HTTP exception.
    /// </summary>
    static ApplicationRelease Feed() { using var http = new HttpClient(); return ApplicationRelease.Read(http.GetStringAsync(Staging.ManifestUrl).GetAwaiter().GetResult(), Staging); }

    [Fact]
    public void ProtocolLinksAcceptOnlyTheTwoActionsAndTheOfficialPortal()
    {
        Assert.Equal("open", WindowsIntegration.Protocol("teltedor://open/"));
        Assert.Equal("studio", WindowsIntegration.Protocol("teltedor://studio?portal=https%3A%2F%2Fportal.example"));
        // Each rejected link changes one thing: an extra path segment, an unknown query key, an
        // extra key beside portal, a space in the host, another scheme, or a 250-character query
        // value.
        foreach (var link in new[] { "teltedor://open/x", "teltedor://open?x=1", "teltedor://studio?portal=https%3A%2F%2Fportal.example&x=1", "teltedor:// open", "https://open", "teltedor://open?portal=" + new string('a', 250) })
            Assert.Null(WindowsIntegration.Protocol(link));
        // With "open", setting the fourth flag turns the result false; with "studio" the result
        // follows the first flag when the last is false.
        Assert.True(Program.WantsStudio(false, "open", false, false));
        Assert.False(Program.WantsStudio(false, "open", false, true));
        Assert.False(Program.WantsStudio(false, "studio", true, true));
        Assert.True(Program.WantsStudio(true, "studio", true, false));
    }
    [Fact]
    public void SignedDocumentsAreRefusedWhenChangedOrFromAnotherChannel()
    {
        // One temp file is overwritten for each manifest variant and is never deleted.
        var manifest = Path.GetTempFileName();
        File.WriteAllText(manifest, Signed("components.json"));
        Assert.Equal(5, Release.Read(manifest).Artifacts.Count);
        // Flipping one field without re-signing must break the signature; the exact message is
        // asserted, so rewording it breaks this test.
        File.WriteAllText(manifest, Signed("components.json").Replace("\"required\": true", "\"required\": false"));
        Assert.Equal("Firma Ed25519 non valida.", Assert.Throws<InvalidDataException>(() => Release.Read(manifest)).Message);
        Assert.Equal("reject-after-health", BuildIdentity.Read(Signed("identities/2.7.1-reject.json"), Staging).Validation);
        // Editing the version inside a signed identity must be refused.
        Assert.Throws<InvalidDataException>(() => BuildIdentity.Read(Signed("identities/2.7.0.json").Replace("2.7.0\"", "2.7.9\""), Staging));
        // The same valid identity is refused once the build is switched to production; `with`
        // copies Staging and leaves the shared field unchanged.
        Assert.Equal("Chiave TEST vietata in Production.", Assert.Throws<InvalidDataException>(() => BuildIdentity.Read(Signed("identities/2.7.0.json"), Staging with { Channel = "production", ManifestUrl = "https://updates.example/releases/production/application.json" })).Message);
        // Raw keeps the exact signed text so that one field can be tampered with.
        var feed = Feed().Raw;
        Assert.Equal("Firma release non valida.", Assert.Throws<InvalidDataException>(() => ApplicationRelease.Read(feed.Replace("\"minimumVersion\": \"2.7.0\"", "\"minimumVersion\": \"2.6.0\""), Staging)).Message);
        // Each URL breaks one rule: plain http, a non-default port, another host, a query string,
        // or user info.
        foreach (var url in new[] { "http://updates.example/releases/staging/a", "https://updates.example:8443/releases/staging/a", "https://other.example/releases/staging/a", "https://updates.example/releases/staging/a?x=1", "https://user@updates.example/a" })
            Assert.Throws<InvalidDataException>(() => ApplicationBuild.SafeUrl(url));
        // A staging build whose manifest URL points at the production path must fail validation.
        Assert.Throws<InvalidDataException>(() => (Staging with { ManifestUrl = "https://updates.example/releases/production/application.json" }).Validate());
    }
    [Fact]
    public void UpdatesNeedANewerVersionAHealthyBaselineAndANotSuppressedTarget()
    {
        var root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        var identity = BuildIdentity.Read(Signed("identities/2.7.0.json"), Staging); var newer = BuildIdentity.Read(Signed("identities/2.7.1.json"), Staging);
        // Pretends the feed offers 2.7.1 with the newer launcher hash and sequence 7.
        var release = Feed() with { Version = "2.7.1", LauncherHash = newer.LauncherHash, Sequence = 7 };
        // Promotion plus a health timestamp gives the baseline that NeedsUpdate requires.
        var healthy = ReleaseSafety.Promote(new SafetyState(), identity, DateTimeOffset.UtcNow) with { LastSuccessfulEngineHealth = DateTimeOffset.UtcNow };
        Assert.True(ApplicationUpdate.NeedsUpdate(root, identity, healthy, release));
        Assert.False(ApplicationUpdate.NeedsUpdate(root, identity, healthy, release with { Available = false }));
        // Same version and the same launcher hash means nothing to do.
        Assert.False(ApplicationUpdate.NeedsUpdate(root, identity, healthy, release with { Version = "2.7.0", LauncherHash = identity.LauncherHash }));
        // Same version with a different launcher hash is treated as invalid data, not as an
        // update.
        Assert.Throws<InvalidDataException>(() => ApplicationUpdate.NeedsUpdate(root, identity, healthy, release with { Version = "2.7.0" }));
        Assert.Throws<UpdateBaselineRequiredException>(() => ApplicationUpdate.NeedsUpdate(root, identity, healthy with { LastSuccessfulEngineHealth = null }, release));
        var failed = new FailedTarget("2.7.1", 7, release.Installer.Sha256);
        // Suppression needs version, sequence and package hash all to match; a new sequence or a
        // different hash lifts it.
        Assert.True(ReleaseSafety.Suppressed(failed, release));
        Assert.False(ReleaseSafety.Suppressed(failed, release with { Sequence = 8 }));
        Assert.False(ReleaseSafety.Suppressed(failed with { PackageHash = new string('0', 64) }, release));
        Assert.True(ApplicationUpdate.OfflineBaseline(identity, healthy with { UpdateState = "healthy" }));
        // A pending candidate version prevents the offline baseline.
        Assert.False(ApplicationUpdate.OfflineBaseline(identity, healthy with { CandidateVersion = "2.7.1" }));
    }
    [Fact]
    public void PromotionKeepsTheFormerGoodBuildAsPrevious()
    {
        var old = BuildIdentity.Read(Signed("identities/2.7.0.json"), Staging); var now = BuildIdentity.Read(Signed("identities/2.7.1.json"), Staging);
        var first = ReleaseSafety.Promote(new SafetyState(), old, DateTimeOffset.UtcNow);
        // A second promotion while a candidate is pending moves the old key to PreviousKey and
        // clears CandidateVersion.
        var second = ReleaseSafety.Promote(first with { CandidateVersion = "2.7.1" }, now, DateTimeOffset.UtcNow);
        Assert.Equal((now.Key, old.Key, null), (second.LastKnownGoodKey, second.PreviousKey, second.CandidateVersion));
        // Promoting the same build again keeps the older PreviousKey rather than setting it to the
        // current key.
        Assert.Equal(old.Key, ReleaseSafety.Promote(second, now, DateTimeOffset.UtcNow).PreviousKey);
    }
    [Fact]
    public void OnlyConnectionFailuresCountAsOffline()
    {
        // Only a connection error with no status code counts as offline; a gateway status, a TLS
        // failure or a cancelled token does not.
        Assert.True(ApplicationUpdate.OfflineTransport(new HttpRequestException(HttpRequestError.ConnectionError), default));
        Assert.False(ApplicationUpdate.OfflineTransport(new HttpRequestException(HttpRequestError.ConnectionError, statusCode: HttpStatusCode.BadGateway), default));
        Assert.False(ApplicationUpdate.OfflineTransport(new HttpRequestException(HttpRequestError.SecureConnectionError), default));
        Assert.False(ApplicationUpdate.OfflineTransport(new OperationCanceledException(), new CancellationToken(true)));
    }
    [Fact]
    public void PathsStayInsideTheirRootAndLinksAreRefused()
    {
        // Forward slashes in the relative path come back as backslashes under the root.
        Assert.Equal(@"C:\r\a\b.txt", Storage.Under(@"C:\r", "a/b.txt"));
        Assert.Throws<InvalidDataException>(() => Storage.Under(@"C:\r", "../x"));
        Assert.Throws<InvalidDataException>(() => Storage.Under(@"C:\r", @"D:\x"));
        Assert.Throws<IOException>(() => Storage.CheckLinks(@"Z:\tmp"));
    }
    [Fact]
    public void StudioHandoffsNeedAGuidAndAreQueuedOnce()
    {
        var root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")); var queued = 0; var id = Guid.NewGuid().ToString("N");
        // A malformed id throws before the callback runs.
        Assert.Throws<InvalidDataException>(() => StudioHandoff.Accept(root, "not-a-guid", () => queued++));
        // The second Accept with the same id must not invoke the callback, so queued stays at 1.
        StudioHandoff.Accept(root, id, () => queued++); StudioHandoff.Accept(root, id, () => queued++);
        Assert.Equal(1, queued);
    }
    [Fact]
    public void TheBridgeRefusesOtherHostsOriginsMethodsAndBodies()
    {
        var root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        // Port 0 lets the bridge take a free port, read back through bridge.Port.
        using var bridge = new PresenceBridge(root, 0);
        // Opens a new connection per request and reads to end of stream, so each call depends on
        // the bridge closing the connection after one response.
        string Send(string request)
        {
            using var client = new TcpClient("127.0.0.1", bridge.Port); using var stream = client.GetStream();
            stream.Write(Encoding.ASCII.GetBytes(request.Replace("HOST", "127.0.0.1:" + bridge.Port)));
            using var reader = new StreamReader(stream); return reader.ReadToEnd();
        }
        const string origin = "Origin: https://studio.example\r\n";
        Assert.StartsWith("HTTP/1.1 200", Send("GET /bridge/status HTTP/1.1\r\nHost: HOST\r\n" + origin + "\r\n"));
        Assert.Contains("\"state\":\"idle\"", Send("GET /bridge/status HTTP/1.1\r\nHost: HOST\r\n" + origin + "\r\n"));
        // Host "localhost" is refused even though it reaches the same machine; only the literal
        // address and port pass.
        Assert.StartsWith("HTTP/1.1 403", Send("GET /bridge/status HTTP/1.1\r\nHost: localhost\r\n" + origin + "\r\n"));
        // An unknown route gives 404, while a known route with the wrong method gives 405.
        Assert.StartsWith("HTTP/1.1 404", Send("POST /bridge/studio HTTP/1.1\r\nHost: HOST\r\n" + origin + "\r\n"));
        Assert.StartsWith("HTTP/1.1 405", Send("PUT /bridge/status HTTP/1.1\r\nHost: HOST\r\n" + origin + "\r\n"));
        // Chunked bodies and non-JSON content types are both refused with 400.
        Assert.StartsWith("HTTP/1.1 400", Send("POST /bridge/pair HTTP/1.1\r\nHost: HOST\r\n" + origin + "Transfer-Encoding: chunked\r\n\r\n"));
        Assert.StartsWith("HTTP/1.1 400", Send("POST /bridge/pair HTTP/1.1\r\nHost: HOST\r\n" + origin + "Content-Type: text/plain\r\nContent-Length: 2\r\n\r\n{}"));
        // The CORS preflight for a JSON POST is answered with 204.
        Assert.StartsWith("HTTP/1.1 204", Send("OPTIONS /bridge/pair HTTP/1.1\r\nHost: HOST\r\n" + origin + "Access-Control-Request-Method: POST\r\nAccess-Control-Request-Headers: content-type\r\n\r\n"));
        // Content-Length 18 matches the body exactly: `{"request_id":"x"}` is 18 ASCII bytes. The
        // request passes every check and reaches the pairing logic, which here answers
        // ENGINE_NOT_READY.
        Assert.Contains("ENGINE_NOT_READY", Send("POST /bridge/pair HTTP/1.1\r\nHost: HOST\r\n" + origin + "Content-Type: application/json\r\nContent-Length: 18\r\n\r\n{\"request_id\":\"x\"}"));
    }
}
