using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>One stand-in service with one release, and that release's files as the client saves them.</summary>
public sealed class ProviderFixture : IDisposable {
    public readonly Running Server;
    public readonly HttpClient Http;
    public readonly byte[] Archive;
    /// <summary>
    /// Ranges and Index are fixed scratch paths shared by every test; Package is named after the
    /// release's cipher once the catalog has been read.
    /// </summary>
    public readonly string Cipher, Package, Ranges = Path.Combine(Service.Scratch, "ranges.json"), Index = Path.Combine(Service.Scratch, "index.bin");

    public ProviderFixture() {
        // The size is 1048576 + 327680 + 1234 = 1377490 bytes, and the ranges file marks
        // everything from 1048576 on as one asset of 328914 bytes, so the first MiB is the public
        // index and the rest is protected and ends part way into a 65536-byte page.
        string[] files = Service.Archive("provider", 1048576 + 5 * 65536 + 1234);
        int port = Service.FreePort();
        // Start blocks until the service has printed its line for this port, so the requests below
        // do not race its startup.
        Server = Service.Start(["--server", port.ToString(), .. files]);
        Archive = File.ReadAllBytes(files[0]);
        Http = new HttpClient { BaseAddress = new Uri($"https://127.0.0.1:{port}/") };
        // .Result blocks because a constructor cannot await; only the first release in the catalog
        // is used.
        Cipher = Http.GetFromJsonAsync<JsonElement>("catalog").Result.GetProperty("releases")[0].GetProperty("cipher").GetString()!;
        Package = Path.Combine(Service.Scratch, Cipher + ".wpap");
        File.WriteAllBytes(Index, Http.GetByteArrayAsync($"r/{Cipher}/index").Result);
        File.WriteAllBytes(Ranges, Http.GetByteArrayAsync($"r/{Cipher}/ranges").Result);
        File.WriteAllBytes(Package, Http.GetByteArrayAsync($"r/{Cipher}/package").Result);
        // Set after the downloads and aimed at the same release route that RangeRequest uses.
        Environment.SetEnvironmentVariable("ELRATEC_KEY_SERVICE", $"https://127.0.0.1:{port}/r/{Cipher}/");
    }

    HttpResponseMessage Send(HttpMethod method, string route, string bearer) {
        using HttpRequestMessage request = new(method, route);
        request.Headers.Authorization = new("Bearer", bearer);
        return Http.Send(request);
    }

    /// <summary>A grant's 64 bytes (range token, session key) for a pairing that the game confirmed.</summary>
    public byte[] Grant() {
        using RSA rsa = RSA.Create(2048);
        // A fresh 2048-bit key per grant; the pair response supplies both the code to confirm and
        // the bearer token for the grant request.
        JsonElement pair = Http.PostAsJsonAsync("pair", new { publicKey = Convert.ToBase64String(rsa.ExportSubjectPublicKeyInfo()) }).Result.Content.ReadFromJsonAsync<JsonElement>().Result;
        // Confirming the code through fx/join stands in for the game, which the grant below needs.
        Http.PostAsJsonAsync("fx/join", new { code = pair.GetProperty("code").GetString() }).Result.EnsureSuccessStatusCode();
        JsonElement grant = Send(HttpMethod.Post, $"r/{Cipher}/grant", pair.GetProperty("token").GetString()!).Content.ReadFromJsonAsync<JsonElement>().Result;
        // Decrypted with OAEP over SHA-256; the first 32 bytes are the range token and the last 32
        // the session key.
        return rsa.Decrypt(grant.GetProperty("wrapped").GetBytesFromBase64(), RSAEncryptionPadding.OaepSHA256);
    }

    /// <summary>
    /// The range token is sent as the bearer in lowercase hex of the grant's first 32 bytes, 64
    /// characters; only the status code is returned.
    /// </summary>
    public HttpStatusCode RangeRequest(HttpMethod method, string route, byte[] grant) =>
        Send(method, $"r/{Cipher}/{route}", Convert.ToHexString(grant, 0, 32).ToLowerInvariant()).StatusCode;

    public void Dispose() {
        Http.Dispose();
        Server.Dispose();
    }
}

public sealed class ProviderTests(ProviderFixture fixture) : IClassFixture<ProviderFixture> {
    /// <summary>
    /// Status codes returned by the file system's Read and Open; unchecked lets the high-bit values
    /// fit in int.
    /// </summary>
    const int Success = 0, Denied = unchecked((int)0xC0000022), Rejected = unchecked((int)0xC000003E);
    const string Archive = "\\elratec_external_test.rpf";

    static Process Start(params string[] args) {
        ProcessStartInfo start = new(Path.Combine(Service.Folder("Player"), "WPAP.Provider.exe")) {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (string argument in args) start.ArgumentList.Add(argument);
        return Process.Start(start)!;
    }

    static (int code, string output, string error) Run(params string[] args) {
        using Process process = Start(args);
        string output = process.StandardOutput.ReadToEnd(), error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output, error);
    }

    /// <summary>The file system as the provider's Main builds it, over a fresh copy of the package.</summary>
    (VehicleFs fs, EncryptedPages pages, string package) Mount() {
        // Each test mounts its own copy under a new name, so tampering never touches the fixture's
        // package or other tests.
        string package = Path.Combine(Service.Scratch, Guid.NewGuid().ToString("N") + ".wpap");
        File.Copy(fixture.Package, package);
        EncryptedPages pages = new(package, File.ReadAllBytes(fixture.Index), fixture.Archive.Length, fixture.Cipher, 8795);
        return (new VehicleFs(pages, JsonSerializer.Deserialize<AssetRange[]>(File.ReadAllText(fixture.Ranges))!), pages, package);
    }

    static (int status, byte[] data) Read(VehicleFs fs, int offset, int length) {
        // The unmanaged buffer stands in for one a driver would pass; finally frees it even if
        // Read throws.
        IntPtr buffer = Marshal.AllocHGlobal(length);
        try {
            int status = fs.Read(1, 0, buffer, (ulong)offset, (uint)length, out uint count);
            byte[] data = new byte[count];
            // Only count bytes are copied, so a short read gives a shorter array.
            Marshal.Copy(buffer, data, 0, (int)count);
            return (status, data);
        } finally {
            Marshal.FreeHGlobal(buffer);
        }
    }

    [Fact]
    public void ReaderProfileIsPrinted() => Assert.Equal("ELRATEC-1.0.0-Legacy-3323\n", Run("--reader-profile").output);

    [Fact]
    public void ReaderCheckRefusesARunningProcess() {
        // The test process itself is the running process handed to the check, so the expected
        // image is this process's own file name.
        int pid = Environment.ProcessId;
        var (code, output, error) = Run("--check-reader", pid.ToString());
        Assert.Equal(1, code);
        Assert.Equal($"ELRATEC-1.0.0-Legacy-3323 | pid={pid} | ZAMITNUTO\n", output);
        Assert.Contains($"ELRATEC OPEN DENIED | pid={pid} image={Path.GetFileName(Environment.ProcessPath)}", error);
    }

    [Fact]
    public void ProviderMountsUnlocksLocksAndStops() {
        using Process provider = Start(Path.Combine(Service.Scratch, "volume"), fixture.Package, fixture.Ranges, fixture.Index, fixture.Archive.Length.ToString(), fixture.Cipher);
        // One command out, one line back, so the asserts follow the order of the exchange.
        string? Say(string line) {
            provider.StandardInput.WriteLine(line);
            return provider.StandardOutput.ReadLine();
        }
        Assert.Equal("READY", Say("locked"));
        Assert.Equal("READS 0 ASSET_READS 0 REJECTS 0 LOCKED_READS 0", Say("status"));
        byte[] grant = fixture.Grant();
        // Only the 32-byte token is refused with ERROR; the full 64 bytes unlock.
        Assert.Equal("ERROR", Say("unlock " + Convert.ToBase64String(grant[..32])));
        Assert.Equal("UNLOCKED", Say("unlock " + Convert.ToBase64String(grant)));
        Assert.Equal(HttpStatusCode.OK, fixture.RangeRequest(HttpMethod.Get, "page-keys?first=0&count=1", grant));
        Assert.Equal("LOCKED", Say("lock"));
        // After lock the service answers the same token with 403, where it answered 200 while
        // unlocked.
        Assert.Equal(HttpStatusCode.Forbidden, fixture.RangeRequest(HttpMethod.Get, "page-keys?first=0&count=1", grant));
        provider.StandardInput.WriteLine("stop");
        Assert.True(provider.WaitForExit(30000));
        Assert.Equal(0, provider.ExitCode);
        // After stop the provider must exit 0 within 30 s and log a cache line with zero ranges.
        Assert.Contains("ELRATEC CACHE | rozsahy=0", provider.StandardError.ReadToEnd());
    }

    [Fact]
    public void UnlockRefusesAPackageOfAnotherHash() {
        var (_, pages, copy) = Mount();
        using (pages) {
            byte[] changed = File.ReadAllBytes(copy);
            // Flipping one bit of the copy's last byte changes its hash, so InstallKey must refuse
            // the grant with this exact message.
            changed[^1] ^= 1;
            File.WriteAllBytes(copy, changed);
            Assert.Equal("Otisk doruceneho balicku.", Assert.Throws<InvalidDataException>(() => pages.InstallKey(Convert.ToBase64String(fixture.Grant()))).Message);
        }
    }

    [Fact]
    public void PublicIndexIsServedWithoutAKey() {
        var (fs, pages, _) = Mount();
        using (pages) {
            // Bytes 4096 to 69632 lie wholly inside the first 1048576 bytes, so they are served
            // without any key.
            var (status, data) = Read(fs, 4096, 65536);
            Assert.Equal(Success, status);
            Assert.Equal(fixture.Archive[4096..(4096 + 65536)], data);
        }
    }

    [Fact]
    public void ReadAcrossTheIndexEndAndSeveralPagesGivesTheArchive() {
        var (fs, pages, _) = Mount();
        using (pages) {
            pages.InstallKey(Convert.ToBase64String(fixture.Grant()));
            // Bytes 1000000 to 1250000 start in the public index and end in the asset range,
            // touching pages 15 to 19 at 65536 bytes a page, yet they count as one read and one
            // asset read.
            var (status, data) = Read(fs, 1000000, 250000);
            Assert.Equal(Success, status);
            Assert.Equal(fixture.Archive[1000000..1250000], data);
            Assert.Equal("READS 1 ASSET_READS 1 REJECTS 0 LOCKED_READS 0", fs.Counts);
        }
    }

    [Fact]
    public void LockedSourceIsDeniedAndLoggedOnce() {
        var (fs, pages, _) = Mount();
        // Console.Error is swapped to capture the log and restored in finally so later tests write
        // to the real stream.
        TextWriter error = Console.Error;
        StringWriter log = new();
        Console.SetError(log);
        try {
            using (pages) {
                // Both offsets lie past 1048576 with no key installed; two denials count as locked
                // reads but only one locked line may be logged.
                Assert.Equal(Denied, Read(fs, 1048576, 4096).status);
                Assert.Equal(Denied, Read(fs, 1100000, 4096).status);
                Assert.Equal("READS 0 ASSET_READS 0 REJECTS 0 LOCKED_READS 2", fs.Counts);
            }
        } finally {
            Console.SetError(error);
        }
        Assert.Single(log.ToString().Split('\n'), line => line.StartsWith("ELRATEC LOCKED"));
    }

    [Fact]
    public void TamperedRecordIsRejected() {
        var (fs, pages, copy) = Mount();
        using (pages) {
            pages.InstallKey(Convert.ToBase64String(fixture.Grant()));
            // FileShare.ReadWrite lets the copy change while pages still has it open.
            using (var handle = File.OpenHandle(copy, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite)) {
                // Records follow a 32-byte header and each holds 65536 + 16 bytes, so this byte is
                // 100 bytes into record 17, which holds archive bytes from 17 × 65536 = 1114112,
                // inside the asset range.
                long position = 32 + 17L * (65536 + 16) + 100;
                byte[] one = new byte[1];
                RandomAccess.Read(handle, one, position);
                one[0] ^= 0x80;
                RandomAccess.Write(handle, one, position);
            }
            // Reading that page must fail and count only as a reject.
            Assert.Equal(Rejected, Read(fs, 17 * 65536, 4096).status);
            Assert.Equal("READS 0 ASSET_READS 0 REJECTS 1 LOCKED_READS 0", fs.Counts);
        }
    }

    [Fact]
    public void ClosedTokenIsRefused() {
        var (fs, pages, _) = Mount();
        using (pages) {
            byte[] grant = fixture.Grant();
            pages.InstallKey(Convert.ToBase64String(grant));
            Assert.Equal(Success, Read(fs, 1048576, 4096).status);
            // Closing the token at the service returns 204; the offset that just read fine is then
            // denied.
            Assert.Equal(HttpStatusCode.NoContent, fixture.RangeRequest(HttpMethod.Post, "close", grant));
            Assert.Equal(Denied, Read(fs, 1048576, 4096).status);
        }
    }

    [Fact]
    public void OpenRefusesTheArchiveToThisProcessButNotTheRoot() {
        var (fs, pages, _) = Mount();
        using (pages) {
            // This process is refused the archive path, while the root opens and yields node 0.
            Assert.Equal(Denied, fs.Open(Archive, 0, 1, out _, out _, out _, out _));
            Assert.Equal(Success, fs.Open("\\", 0, 1, out object? node, out _, out _, out _));
            Assert.Equal(0, node);
        }
    }
}
