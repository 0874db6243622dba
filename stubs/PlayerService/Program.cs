// Stand-in for the player service of each game server and for the network portal, in one program.
// It turns the archives it is given into releases (public index, asset ranges, a "WPCACHE2" package
// encrypted page by page under per-page keys) and serves the protocol of shared/design.md over
// HTTPS on 127.0.0.1, with a self-signed certificate that it writes as PEM (trust it through
// SSL_CERT_FILE). The portal answers plain HTTP on 127.0.0.1.
//   PlayerService [--cert FILE] [--portal PORT] [--grant-seconds N]
//                 --server PORT [--min-client V] [--game-build N] ARCHIVE RANGES.json [ARCHIVE RANGES.json ...]
//                 [--server PORT ...]
using System.Buffers.Binary;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

string certFile = "player-service.pem";
int portal = 0, grantSeconds = 120;
List<Server> servers = [];
for (int i = 0; i < args.Length; i++)
    switch (args[i]) {
        case "--cert": certFile = args[++i]; break;
        case "--portal": portal = int.Parse(args[++i]); break;
        case "--grant-seconds": grantSeconds = int.Parse(args[++i]); break;
        case "--server": servers.Add(new Server(int.Parse(args[++i]))); break;
        case "--min-client": servers[^1].MinClient = args[++i]; break;
        case "--game-build": servers[^1].GameBuild = int.Parse(args[++i]); break;
        default: servers[^1].Releases.Add(Release.Build(args[i], args[++i])); break;
    }
if (servers.Count == 0 || servers.Any(s => s.Releases.Count == 0)) {
    Console.Error.WriteLine("PlayerService [--cert FILE] [--portal PORT] [--grant-seconds N] --server PORT [--min-client V] [--game-build N] ARCHIVE RANGES.json ...");
    return 2;
}

X509Certificate2 certificate = SelfSigned(certFile);
object gate = new();
Dictionary<string, string> launches = []; // launch nonce -> tag of the server it joined last
JsonSerializerOptions exact = new();
var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(kestrel => {
    foreach (Server server in servers) kestrel.Listen(IPAddress.Loopback, server.Port, listen => listen.UseHttps(certificate));
    if (portal > 0) kestrel.Listen(IPAddress.Loopback, portal);
});
var app = builder.Build();
Server? At(HttpContext context) => servers.Find(s => s.Port == context.Connection.LocalPort);
string? Bearer(HttpContext context) => context.Request.Headers.Authorization.ToString() is ['B', 'e', 'a', 'r', 'e', 'r', ' ', .. var token] ? token : null;
IResult Locked(HttpContext context, Func<Server, IResult> answer) {
    Server? server = At(context);
    if (server == null) return Results.NotFound();
    lock (gate) return answer(server);
}
IResult WithRelease(HttpContext context, string cipher, Func<Server, Release, IResult> answer) =>
    Locked(context, server => server.Releases.Find(r => r.Cipher == cipher) is { } release ? answer(server, release) : Results.NotFound());

app.MapGet("/catalog", (HttpContext context) => Locked(context, server => Results.Json(new {
    protocol = 1, minClient = server.MinClient, gameBuild = server.GameBuild,
    releases = server.Releases.Select(r => new { product = r.Product, cipher = r.Cipher, index = r.IndexHash, size = r.Size }),
    tag = server.Tag, joinCode = "127.0.0.1:" + server.Port })));
app.MapGet("/r/{cipher}/index", (HttpContext context, string cipher) => WithRelease(context, cipher, (_, r) => Results.Bytes(r.Index)));
app.MapGet("/r/{cipher}/ranges", (HttpContext context, string cipher) => WithRelease(context, cipher, (_, r) => Results.Json(r.Ranges, exact)));
app.MapGet("/r/{cipher}/package", (HttpContext context, string cipher) => WithRelease(context, cipher, (_, r) => Results.Bytes(r.Package)));
app.MapPost("/pair", (HttpContext context, PairRequest request) => Locked(context, server => {
    RSA key = RSA.Create();
    key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(request.publicKey), out _);
    Pairing pairing = new(key, Hex.Random(8), request.launch);
    string token = Hex.Random(32);
    server.Pairings[token] = pairing;
    Console.WriteLine($"pair {server.Port} code={pairing.Code} launch={pairing.Launch}");
    return Results.Json(new { code = pairing.Code, token });
}));
app.MapGet("/status", (HttpContext context) => Locked(context, server =>
    server.Pairings.TryGetValue(Bearer(context) ?? "", out Pairing? pairing) ? Results.Json(new { paired = server.Joined(pairing) }) : Results.Unauthorized()));
app.MapPost("/r/{cipher}/grant", (HttpContext context, string cipher) => WithRelease(context, cipher, (server, release) => {
    if (!server.Pairings.TryGetValue(Bearer(context) ?? "", out Pairing? pairing)) return Results.Unauthorized();
    if (!server.Joined(pairing)) return Results.StatusCode(403);
    Grant grant = new(release, RandomNumberGenerator.GetBytes(32), RandomNumberGenerator.GetBytes(32), DateTimeOffset.UtcNow.ToUnixTimeSeconds() + grantSeconds);
    server.Grants[Hex.Of(grant.Token)] = grant;
    byte[] wrapped = pairing.Key.Encrypt([.. grant.Token, .. grant.SessionKey], RSAEncryptionPadding.OaepSHA256);
    Console.WriteLine($"grant {release.Cipher} expires={grant.Expires}");
    return Results.Json(new { wrapped = Convert.ToBase64String(wrapped), expires = grant.Expires });
}));
app.MapGet("/r/{cipher}/page-keys", (HttpContext context, string cipher, int first, int count) => WithRelease(context, cipher, (server, release) => {
    if (!server.Grants.TryGetValue(Bearer(context) ?? "", out Grant? grant) || grant.Release != release || grant.Closed
        || grant.Expires <= DateTimeOffset.UtcNow.ToUnixTimeSeconds() || first < 0 || count < 1 || first > release.Pages - count)
        return Results.StatusCode(403);
    byte[] keys = new byte[32 * count], envelope = new byte[12 + keys.Length + 16];
    for (int p = 0; p < count; p++) release.PageKey(first + p).CopyTo(keys, 32 * p);
    RandomNumberGenerator.Fill(envelope.AsSpan(0, 12));
    using AesGcm aes = new(grant.SessionKey, 16);
    aes.Encrypt(envelope.AsSpan(0, 12), keys, envelope.AsSpan(12, keys.Length), envelope.AsSpan(12 + keys.Length), release.Digest);
    CryptographicOperations.ZeroMemory(keys);
    return Results.Bytes(envelope);
}));
app.MapPost("/r/{cipher}/close", (HttpContext context, string cipher) => WithRelease(context, cipher, (server, release) => {
    if (!server.Grants.TryGetValue(Bearer(context) ?? "", out Grant? grant) || grant.Release != release) return Results.StatusCode(403);
    grant.Closed = true;
    Console.WriteLine($"close {release.Cipher}");
    return Results.NoContent();
}));
// What a server's own resource reports when a player's game joins it.
app.MapPost("/fx/join", (HttpContext context, JoinRequest join) => Locked(context, server => {
    if (join.code is { Length: > 0 }) server.Codes.Add(join.code);
    if (join.launch is { Length: > 0 }) { server.Launches.Add(join.launch); launches[join.launch] = server.Tag; }
    Console.WriteLine($"join {server.Port} code={join.code} launch={join.launch}");
    return Results.NoContent();
}));
app.MapGet("/api/player-network", (HttpContext context) => context.Connection.LocalPort != portal ? Results.NotFound()
    : Results.Json(new { protocol = 1, servers = servers.Select(s => new { origin = $"https://127.0.0.1:{s.Port}/", tag = s.Tag }) }));
app.MapGet("/api/player-launch/{nonce}", (HttpContext context, string nonce) => {
    lock (gate) return context.Connection.LocalPort == portal && launches.TryGetValue(nonce, out string? tag) ? Results.Json(new { tag }) : Results.NotFound();
});

await app.StartAsync();
if (portal > 0) Console.WriteLine($"portal http://127.0.0.1:{portal}/");
foreach (Server server in servers) {
    Console.WriteLine($"server https://127.0.0.1:{server.Port}/ tag={server.Tag}");
    foreach (Release release in server.Releases) Console.WriteLine($"release {release.Product} cipher={release.Cipher} size={release.Size}");
}
await app.WaitForShutdownAsync();
return 0;

static X509Certificate2 SelfSigned(string file) {
    using RSA key = RSA.Create(2048);
    CertificateRequest request = new("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    SubjectAlternativeNameBuilder names = new();
    names.AddIpAddress(IPAddress.Loopback);
    request.CertificateExtensions.Add(names.Build());
    using X509Certificate2 created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
    File.WriteAllText(file, created.ExportCertificatePem());
    return X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null);
}

/// <summary>Lowercase hex, as the protocol writes hashes, codes, tokens and tags.</summary>
static class Hex {
    public static string Of(byte[] bytes) => Convert.ToHexString(bytes).ToLowerInvariant();
    public static string Random(int length) => Of(RandomNumberGenerator.GetBytes(length));
}

record PairRequest(string publicKey, string? launch);
record JoinRequest(string? code, string? launch);
record AssetRange(string Name, long Start, long Size);
record Pairing(RSA Key, string Code, string? Launch);
record Grant(Release Release, byte[] Token, byte[] SessionKey, long Expires) { public bool Closed; }

sealed class Server(int port) {
    public int Port => port;
    public string Tag { get; } = Hex.Random(32);
    public string MinClient = "1.1.0";
    public int GameBuild = 3323;
    public readonly List<Release> Releases = [];
    public readonly Dictionary<string, Pairing> Pairings = [];
    public readonly Dictionary<string, Grant> Grants = [];
    public readonly HashSet<string> Codes = [], Launches = [];
    /// <summary>A pairing is confirmed once a game started with its code or its launch nonce joined.</summary>
    public bool Joined(Pairing pairing) => Codes.Contains(pairing.Code) || pairing.Launch != null && Launches.Contains(pairing.Launch);
}

sealed class Release {
    const int Page = 65536, IndexLength = 1048576;
    readonly byte[] secret = RandomNumberGenerator.GetBytes(32);
    public required string Product, Cipher, IndexHash;
    public required byte[] Index, Package, Digest;
    public required AssetRange[] Ranges;
    public int Size, Pages;

    public byte[] PageKey(int page) {
        byte[] number = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(number, page);
        return HMACSHA256.HashData(secret, number);
    }

    /// <summary>
    /// Header: "WPCACHE2", int64 LE size, 8 random bytes, 8 zero bytes. Then per page: tag, ciphertext,
    /// AES-256-GCM under the page key; nonce = header[16..24] + int32 LE page; associated data = the
    /// header + int64 LE page (the 40 bytes that the provider binds).
    /// </summary>
    public static Release Build(string archive, string rangesFile) {
        byte[] plain = File.ReadAllBytes(archive);
        AssetRange[] ranges = JsonSerializer.Deserialize<AssetRange[]>(File.ReadAllText(rangesFile)) ?? [];
        if (plain.Length <= IndexLength || ranges.Length == 0 || ranges.Any(r => r.Start < IndexLength || r.Size <= 0 || r.Start + r.Size > plain.Length))
            throw new InvalidDataException($"{archive}: an archive over 1 MiB, with asset ranges past its first 1 MiB.");
        int pages = (plain.Length + Page - 1) / Page;
        byte[] package = new byte[32 + plain.Length + 16 * pages];
        "WPCACHE2"u8.CopyTo(package);
        BinaryPrimitives.WriteInt64LittleEndian(package.AsSpan(8), plain.Length);
        RandomNumberGenerator.Fill(package.AsSpan(16, 8));
        Release release = new() {
            Product = Path.GetFileNameWithoutExtension(archive), Cipher = "", IndexHash = "", Index = plain[..IndexLength],
            Package = package, Digest = [], Ranges = ranges, Size = plain.Length, Pages = pages };
        byte[] nonce = new byte[12], aad = new byte[40];
        package.AsSpan(16, 8).CopyTo(nonce);
        package.AsSpan(0, 32).CopyTo(aad);
        for (int p = 0; p < pages; p++) {
            BinaryPrimitives.WriteInt32LittleEndian(nonce.AsSpan(8), p);
            BinaryPrimitives.WriteInt64LittleEndian(aad.AsSpan(32), p);
            int start = p * Page, length = Math.Min(Page, plain.Length - start), record = 32 + start + 16 * p;
            using AesGcm aes = new(release.PageKey(p), 16);
            aes.Encrypt(nonce, plain.AsSpan(start, length), package.AsSpan(record + 16, length), package.AsSpan(record, 16), aad);
        }
        release.Digest = SHA256.HashData(package);
        release.Cipher = Hex.Of(release.Digest);
        release.IndexHash = Hex.Of(SHA256.HashData(release.Index));
        return release;
    }
}
