/*
 * Drives the built client against a local player service and a scripted game. The fixture starts a
 * portal and two HTTPS servers (A with two releases, B with one), reads their ciphers and installs
 * the game executable. Tests run one at a time because they share the game log, the mods folder,
 * join.txt and the client's home. End-to-end tests run the client as a process and wait for lines
 * printed by the service or appended to the game log. The rest call Program's internal methods,
 * directly or by reflection, against canned HTTP answers or a local HttpListener.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>The stand-in network: a portal, server A with two releases, server B with one; the stand-in game installed.</summary>
public sealed class ClientFixture : IDisposable {
    /// <summary>
    /// There is one port for the plain-HTTP portal and one for each HTTPS server.
    /// </summary>
    public readonly int Portal = Service.FreePort(), PortA = Service.FreePort(), PortB = Service.FreePort();
    public readonly Running Server;
    public readonly string[] A, B;
    public static readonly string Local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), FiveM = Path.Combine(Local, "FiveM");

    public ClientFixture() {
        // Every archive is over 1 MiB, because the service refuses smaller archives.
        Server = Service.Start(["--portal", $"{Portal}", "--server", $"{PortA}", .. Service.Archive("a1", 1300000), .. Service.Archive("a2", 1100000),
            "--server", $"{PortB}", .. Service.Archive("b1", 1200000)]);
        // The default HttpClient validates the certificate, so the service's certificate must
        // already be trusted by this process.
        A = Ciphers(PortA);
        B = Ciphers(PortB);
        Directory.CreateDirectory(FiveM);
        Directory.CreateDirectory(Path.Combine(Local, "WP Asset Protection"));
        File.Copy(Service.Folder("FiveM"), Path.Combine(FiveM, "FiveM.exe"));
        // 0b111_101_101 is mode 0755, so the owner can run the game and others can read and run
        // it.
        File.SetUnixFileMode(Path.Combine(FiveM, "FiveM.exe"), (UnixFileMode)0b111_101_101);
    }

    public static string[] Ciphers(int port) {
        using HttpClient http = new();
        return [.. http.GetFromJsonAsync<Catalog>($"https://127.0.0.1:{port}/catalog").Result!.releases.Select(r => r.cipher)];
    }

    public void Dispose() => Server.Dispose();
}

public sealed class ClientTests(ClientFixture f) : IClassFixture<ClientFixture> {
    static readonly string Home = Path.Combine(ClientFixture.Local, "WP Asset Protection"), Mods = Path.Combine(ClientFixture.FiveM, "FiveM.app", "mods");
    static readonly string Join = Path.Combine(ClientFixture.FiveM, "join.txt");

    static Running Client(params string[] args) => new(Path.Combine(Service.Folder("Player"), "ELRATEC.exe"), args);
    static string[] Log() => File.Exists(Path.Combine(ClientFixture.FiveM, "FiveM.log")) ? File.ReadAllLines(Path.Combine(ClientFixture.FiveM, "FiveM.log")) : [];
    /// <summary>
    /// The names are sorted, so comparisons ignore directory order.
    /// </summary>
    static string[] Links() => [.. Directory.GetFiles(Mods).Select(Path.GetFileName).Order()!];
    /// <summary>
    /// The expected link name for each cipher is WPAP-&lt;cipher&gt;.rpf.
    /// </summary>
    static string[] Linked(string[] ciphers) => [.. ciphers.Select(c => $"WPAP-{c}.rpf").Order()];

    static void EndGame() {
        foreach (Process game in Process.GetProcessesByName("FiveM")) using (game) game.Kill();
    }

    static void Ends(Running client) {
        // Forty seconds leaves room for AutoPlay's 15-second absence limit before it returns.
        Assert.True(client.Process.WaitForExit(40000));
        Assert.Equal(0, client.Process.ExitCode);
        // An empty mods folder shows the client removed every link as it ended.
        Assert.Empty(Directory.GetFileSystemEntries(Mods));
    }

    /// <summary>The log line that the game's next start appends, and its launch nonce.</summary>
    static (string line, string nonce) NextStart(int logged) {
        Running.Until(() => Log().Length > logged);
        string line = Log()[logged];
        return (line, line.Split(' ')[^1]);
    }

    static Task<T> Call<T>(string name, params object?[] args) => (Task<T>)Call(name, args);
    /// <summary>
    /// Internal and private static methods are both NonPublic to reflection. The arguments go to
    /// Invoke in order, and the result is cast to Task.
    /// </summary>
    static Task Call(string name, params object?[] args) => (Task)typeof(Program).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, args)!;

    /// <summary>Answers every request with this body.</summary>
    sealed class Answer(string body) : HttpMessageHandler {
        /// <summary>
        /// The response is always 200, so callers take their success path and only the body varies.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(new HttpResponseMessage { Content = new StringContent(body) });
    }

    [Fact]
    public void VersionIsPrinted() {
        using Running client = Client("--version");
        // Wait(_ => true) yields the first printed line.
        Assert.Equal("1.1.0", client.Wait(_ => true));
    }

    [Fact]
    public void ManualRunUnlocksTheReleasesUntilTheGameEnds() {
        // join.txt names the server the game joins when started.
        File.WriteAllText(Join, $"127.0.0.1:{f.PortA}");
        // Printed marks how much the service has written, so the waits below only match later
        // lines.
        int printed = f.Server.Printed;
        using Running client = Client($"https://127.0.0.1:{f.PortA}/");
        // The client prints "elratec <code>", and [8..] drops the 8-character prefix.
        string code = client.Wait(line => line.StartsWith("elratec "))[8..];
        Assert.Matches("^[0-9a-f]{16}$", code);
        // A manual run pairs without a launch nonce, so the join line ends with an empty launch.
        f.Server.Wait(line => line == $"join {f.PortA} code={code} launch=", printed);
        foreach (string cipher in f.A) f.Server.Wait(line => line.StartsWith($"grant {cipher}"), printed);
        // Each release's package must be saved as <cipher>.wpap.
        Running.Until(() => f.A.All(c => File.Exists(Path.Combine(Home, "packages", c + ".wpap"))));
        Assert.Contains($"+set elratec_session_code {code}", Log());
        Assert.Equal(Linked(f.A), Links());
        Assert.All(Directory.GetFiles(Mods), link => Assert.EndsWith("/volume/elratec_external_test.rpf", new FileInfo(link).LinkTarget));
        Assert.Equal($"https://127.0.0.1:{f.PortA}/", File.ReadAllText(Path.Combine(Home, "server.txt")));
        EndGame();
        Ends(client);
        // A provider revokes its grant as it stops, so each was unlocked and each has stopped.
        foreach (string cipher in f.A) f.Server.Wait(line => line == $"close {cipher}", printed);
    }

    [Fact]
    public void ManualRunRefusesAPlainAddressAndARunningGame() {
        // A plain-HTTP address is refused with exit code 1.
        using (Running client = Client("http://127.0.0.1:1/")) {
            Assert.Equal("ELRATEC | Zadej HTTPS adresu hráčské služby.", client.Wait(_ => true));
            client.Process.WaitForExit();
            Assert.Equal(1, client.Process.ExitCode);
        }
        // An empty join.txt starts the game without joining a server.
        File.WriteAllText(Join, "");
        using Process game = Process.Start(Path.Combine(ClientFixture.FiveM, "FiveM.exe"))!;
        Running.Until(() => Process.GetProcessesByName("FiveM").Length > 0);
        using Running refused = Client($"https://127.0.0.1:{f.PortA}/");
        Assert.StartsWith("ELRATEC | Před spuštěním ELRATEC ukonči FiveM.", refused.Wait(_ => true));
        EndGame();
    }

    [Fact]
    public void AutoRunFollowsTheServerThatTheGameJoins() {
        // The portal is plain HTTP on loopback, which DirectoryEntries accepts here.
        File.WriteAllText(Path.Combine(Home, "network.txt"), $"http://127.0.0.1:{f.Portal}/");
        File.WriteAllText(Join, $"127.0.0.1:{f.PortA}");
        int logged = Log().Length;
        using Running client = Client("--auto");
        // The first start carries only the launch nonce, with no connect address.
        Assert.Matches("^\\+set elratec_launch [0-9a-f]{32}$", NextStart(logged).line);
        // The prompt shows A's releases are prepared and the client is waiting for the game to
        // end.
        client.Wait(line => line.StartsWith("Ukonči FiveM"));
        Assert.Equal(Linked(f.A), Links());
        // Each restart appends one log line, so A's start is at logged + 1 and B's at logged + 2.
        foreach ((int port, string[] ciphers, int start) in new[] { (f.PortA, f.A, logged + 1), (f.PortB, f.B, logged + 2) }) {
            int printed = f.Server.Printed;
            EndGame();
            (string line, string nonce) = NextStart(start);
            Assert.Matches($"^fivem://connect/127.0.0.1:{port} \\+set elratec_launch [0-9a-f]{{32}}$", line);
            // The pairing must carry the nonce of this start.
            f.Server.Wait(line => line.StartsWith($"pair {port} ") && line.EndsWith("launch=" + nonce), printed);
            foreach (string cipher in ciphers) f.Server.Wait(line => line.StartsWith($"grant {cipher}"), printed);
            if (port == f.PortA) {
                // The player picks server B in the game's list.
                File.WriteAllText(Join, $"127.0.0.1:{f.PortB}");
                // Links switching to B's releases shows B was prepared; ending the game in the
                // next iteration restarts it on B.
                Running.Until(() => Links().SequenceEqual(Linked(f.B)));
            }
        }
        EndGame();
        Ends(client);
    }

    [Fact]
    public async Task RenewLocksARefusedMountRefusesAnExpiredGrantAndKeepsTheDeadline() {
        Uri origin = new($"https://127.0.0.1:{f.PortA}/");
        using HttpClient http = new() { BaseAddress = origin };
        Release release = (await http.GetFromJsonAsync<Catalog>("catalog"))!.releases[0];
        string scratch = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllBytes(Path.Combine(scratch, "index.bin"), await http.GetByteArrayAsync($"r/{release.cipher}/index"));
        File.WriteAllBytes(Path.Combine(scratch, "ranges.json"), await http.GetByteArrayAsync($"r/{release.cipher}/ranges"));
        using Mount mount = new(release, origin, scratch, scratch, scratch);
        using RSA rsa = RSA.Create(2048);
        // Pairing with a null launch leaves the code as the only way to confirm it.
        Pair pair = await Call<Pair>("Pairing", http, rsa, null, CancellationToken.None);
        List<Mount> mounts = [mount];
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        DateTimeOffset deadline = DateTimeOffset.UtcNow.AddMinutes(10);
        // Nothing has joined with the code, so the grant is refused and the mount stays locked.
        await Program.Renew(http, rsa, mounts, now, deadline, default);
        Assert.False(mount.Unlocked);
        // With the deadline already past and no grant yet, Renew must time out.
        await Assert.ThrowsAsync<TimeoutException>(() => Program.Renew(http, rsa, mounts, now, DateTimeOffset.UtcNow.AddMinutes(-1), default));
        (await http.PostAsJsonAsync("fx/join", new { pair.code })).EnsureSuccessStatusCode();
        // At now + 86400, the grant's expiry lies in the past and is refused before NextGrant
        // changes.
        await Assert.ThrowsAsync<InvalidDataException>(() => Program.Renew(http, rsa, mounts, now + 86400, deadline, default));
        // This time the package is saved first and then the mount is unlocked.
        await Program.Renew(http, rsa, mounts, now, deadline, default);
        Assert.True(mount.Unlocked);
        // The expiry is 120 s after the server's clock, which may run a second or so past now. The
        // half therefore lands at 60 or 61.
        Assert.InRange(mount.NextGrant, now + 60, now + 61);
        // The saved package has the size Renew asked Save for.
        Assert.Equal(32 + release.size + 16 * ((release.size + 65535) / 65536), new FileInfo(mount.Cache).Length);
    }

    [Fact]
    public async Task CatalogIsRefusedForANewerClientAnUnknownBuildOrNoReleases() {
        string release = $"{{\"product\":\"a\",\"cipher\":\"{new string('a', 64)}\",\"index\":\"{new string('b', 64)}\",\"size\":2000000}}";
        // The cases are: a newer minimum client, an unparsable minimum, a build without a profile,
        // and an empty release list.
        foreach ((string minimum, int build, string releases, string message) in new[] {
            ("1.2.0", 3323, release, "Server vyžaduje novější ELRATEC."), ("jedna", 3323, release, "Server vyžaduje novější ELRATEC."),
            ("1.1.0", 4000, release, "Pro build 4000 chybí ověřený profil"), ("1.1.0", 3323, "", "Server nyní nemá schválená žádná vydání.") }) {
            using HttpClient refused = new(new Answer($"{{\"protocol\":1,\"minClient\":\"{minimum}\",\"gameBuild\":{build},\"releases\":[{releases}]}}")) { BaseAddress = new("https://server.test/") };
            Assert.StartsWith(message, (await Assert.ThrowsAsync<InvalidDataException>(() => Call<Catalog>("ReadCatalog", refused, CancellationToken.None))).Message);
        }
        using HttpClient http = new(new Answer($"{{\"protocol\":1,\"minClient\":\"1.0\",\"gameBuild\":1,\"releases\":[{release}],\"tag\":\"{new string('c', 64)}\"}}")) { BaseAddress = new("https://server.test/") };
        Assert.Equal(2000000, (await Call<Catalog>("ReadCatalog", http, CancellationToken.None)).releases[0].size);
        // The catalog's tag (c…) differs from the portal's tag for the server (d…), so
        // ServerCatalog refuses it.
        Assert.Equal("Adresa v portálu patří jinému FXServeru.", (await Assert.ThrowsAsync<InvalidDataException>(() =>
            Call<Catalog>("ServerCatalog", http, new PlayerServer("https://server.test/", new string('d', 64)), CancellationToken.None))).Message);
    }

    [Fact]
    public async Task SaveChecksLengthAndDigestBeforeReplacingTheFile() {
        string file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "package.wpap");
        string digest = Convert.ToHexString(SHA256.HashData("obsah"u8)).ToLowerInvariant();
        // The first case has the right bytes but an expected length of 4 instead of 5. The second
        // has the right length but bytes that fail the digest.
        foreach ((string body, long expected, string message) in new[] { ("obsah", 4L, "Nesouhlasí délka souboru."), ("OBSAH", 5L, "Poškozený přenos.") }) {
            using HttpClient http = new(new Answer(body)) { BaseAddress = new("https://server.test/") };
            Assert.Equal(message, (await Assert.ThrowsAsync<InvalidDataException>(() => Call("Save", "package", file, expected, digest, CancellationToken.None, http))).Message);
            // No partial file may remain after either refusal.
            Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(file)!));
        }
        using HttpClient good = new(new Answer("obsah")) { BaseAddress = new("https://server.test/") };
        await Call("Save", "package", file, 5L, digest, CancellationToken.None, good);
        Assert.Equal("obsah", File.ReadAllText(file));
    }

    [Fact]
    public void RestartIsNeededForAnotherServerOrAnotherSetOfReleases() {
        Release a = new("a", "1", "2", 3), b = new("b", "4", "5", 6);
        Catalog current = new(1, "1.1.0", 3323, [b, a, a]);
        // Order and repeats in the catalog's list do not force a restart.
        Assert.False(Program.NeedsRestart("t", "t", [a, b], current));
        Assert.True(Program.NeedsRestart("t", "u", [a, b], current));
        Assert.True(Program.NeedsRestart("t", "t", [a], current));
        // A changed size in a prepared release forces a restart.
        Assert.True(Program.NeedsRestart("t", "t", [a, b with { size = 7 }], current));
    }

    [Fact]
    public async Task DirectoryRefusesAPlainNetworkABadOrRepeatedTagAndAPlainServer() {
        string network = Path.Combine(Home, "network.txt"), tag = new('e', 64);
        File.WriteAllText(network, $"http://127.0.0.1:{f.Portal}/");
        // The portal lists both servers.
        Assert.Equal(2, (await Call<Dictionary<string, PlayerServer>>("DirectoryEntries", CancellationToken.None)).Count);
        // A plain-HTTP network address off loopback is refused.
        File.WriteAllText(network, "http://network.test/");
        await Assert.ThrowsAsync<InvalidDataException>(() => Call<Dictionary<string, PlayerServer>>("DirectoryEntries", CancellationToken.None));
        // The cases are: an uppercase tag, a plain-HTTP origin, and one tag used by two servers.
        foreach ((string servers, Type error) in new[] {
            ($"{{\"origin\":\"https://a.test/\",\"tag\":\"{tag.ToUpperInvariant()}\"}}", typeof(InvalidDataException)),
            ($"{{\"origin\":\"http://a.test/\",\"tag\":\"{tag}\"}}", typeof(InvalidDataException)),
            ($"{{\"origin\":\"https://a.test/\",\"tag\":\"{tag}\"}},{{\"origin\":\"https://b.test/\",\"tag\":\"{tag}\"}}", typeof(ArgumentException)) }) {
            int port = Service.FreePort();
            using HttpListener portal = new();
            portal.Prefixes.Add($"http://127.0.0.1:{port}/");
            portal.Start();
            File.WriteAllText(network, $"http://127.0.0.1:{port}/");
            Task<Dictionary<string, PlayerServer>> entries = Call<Dictionary<string, PlayerServer>>("DirectoryEntries", CancellationToken.None);
            // The listener answers exactly one request with the servers list.
            HttpListenerContext request = await portal.GetContextAsync();
            await request.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes($"{{\"protocol\":1,\"servers\":[{servers}]}}"));
            request.Response.Close();
            // Record.ExceptionAsync captures the exception so its type can be checked.
            Assert.IsType(error, await Record.ExceptionAsync(() => entries));
        }
    }
}
