/*
 * Reads a server's catalog over HTTPS, downloads and hash-checks each release's index and ranges
 * into local folders, turns them into Mount objects, then pairs a fresh RSA public key with the
 * server and starts FiveM with the session code. Main picks between AutoPlay and Run. Run takes a
 * lock file, checks the origin, prepares the mounts, pairs, launches the game and loops over Poll
 * until cancelled or the game has been gone for 15 seconds, then unmounts in its finally block.
 * The shared static Http client gets its BaseAddress in Run and its bearer token in Pairing, so
 * every later request through it is authenticated.
 */
using System.Diagnostics;
using System.ComponentModel;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

internal static partial class Program {
    /// <summary>
    /// Checked against catalog.minClient in ReadCatalog: a minClient of "1.2" is greater than
    /// 1.1.0, so the catalog is rejected.
    /// </summary>
    internal const string VersionText = "1.1.0";
    /// <summary>
    /// Redirects and cookies are off; the 4 MiB cap applies to buffered reads such as the JSON and
    /// byte-array calls, while Save streams its downloads.
    /// </summary>
    private static readonly HttpClient Http = new(new HttpClientHandler {
        AllowAutoRedirect = false,
        UseCookies = false
    }) { Timeout = TimeSpan.FromMinutes(10), MaxResponseContentBufferSize = 4 * 1024 * 1024 };
    private static readonly string Local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    /// <summary>
    /// Holds network.txt, server.txt, session.lock and the packages and profiles folders.
    /// </summary>
    private static readonly string Home = Path.Combine(Local, "WP Asset Protection");

    private static Uri HttpsOrigin(string text, bool localDirectory = false) {
        if (!Uri.TryCreate(text, UriKind.Absolute, out Uri? result)
            || result.Scheme != "https" && (!localDirectory || result.Scheme != "http" || result.Host != "127.0.0.1")
            || result.Host.Length == 0
            || result.UserInfo != ""
            || result.AbsolutePath != "/"
            || result.Query != ""
            || result.Fragment != "")
            throw new InvalidDataException("Neplatná HTTPS adresa v síti ELRATEC.");
        return result;
    }

    private static HttpClient Client(Uri origin) => new(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }) {
        BaseAddress = origin,
        Timeout = TimeSpan.FromMinutes(10),
        MaxResponseContentBufferSize = 4 * 1024 * 1024
    };

    /// <summary>
    /// Reads network.txt, which throws if it is missing, and fetches the server list. It requires
    /// protocol 1 and a list. Each origin must be strict https with no localhost exception, and
    /// each tag must be 64 lowercase hex; a duplicate tag makes Add throw.
    /// </summary>
    private static async Task<Dictionary<string, PlayerServer>> DirectoryEntries(CancellationToken ct) {
        string configured = File.ReadAllText(Path.Combine(Home, "network.txt")).Trim();
        using HttpClient http = Client(HttpsOrigin(configured, true));
        // Set before the client's first request, because HttpClient rejects property changes after
        // one has been sent.
        http.Timeout = TimeSpan.FromSeconds(8);
        PlayerNetwork? parsed = await http.GetFromJsonAsync<PlayerNetwork>("api/player-network", ct);
        if (parsed?.protocol != 1 || parsed.servers == null) throw new InvalidDataException("Neplatný seznam serverů ELRATEC.");
        Dictionary<string, PlayerServer> result = [];
        foreach (PlayerServer server in parsed.servers) {
            HttpsOrigin(server.origin);
            if (!Regex.IsMatch(server.tag, @"\A[0-9a-f]{64}\z")) throw new InvalidDataException("Neplatné ID služby.");
            result.Add(server.tag, server);
        }
        return result;
    }

    /// <summary>
    /// Limits the catalog read to 10 seconds on top of the caller's token and requires the
    /// catalog's tag to equal the directory entry's tag.
    /// </summary>
    private static async Task<Catalog> ServerCatalog(HttpClient http, PlayerServer server, CancellationToken ct) {
        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(10));
        Catalog catalog = await ReadCatalog(http, timeout.Token);
        if (catalog.tag != server.tag) throw new InvalidDataException("Adresa v portálu patří jinému FXServeru.");
        return catalog;
    }

    /// <summary>
    /// Uses record value equality and set semantics, so the same releases in a different order or
    /// repeated give false; a different tag gives true.
    /// </summary>
    internal static bool NeedsRestart(string preparedTag, string incomingTag, IEnumerable<Release> prepared, Catalog current)
        => preparedTag != incomingTag || !current.releases.ToHashSet().SetEquals(prepared);

    /// <summary>
    /// Asks for a main-window close on game processes that have a window and started no earlier
    /// than 2 seconds before launched, whose executable is fiveM itself or lies under its FiveM.app
    /// folder. Returns true if any close request was accepted. A process that exits or denies
    /// access is skipped.
    /// </summary>
    private static bool ClosingGame(string fiveM, DateTime launched) {
        bool closing = false;
        foreach (string name in SupportedReaders.ProcessNames())
            foreach (Process process in Process.GetProcessesByName(name))
                using (process) {
                    try {
                        if (process.MainWindowHandle == IntPtr.Zero || process.StartTime.ToUniversalTime() < launched.AddSeconds(-2)) continue;
                        string? path = process.MainModule?.FileName;
                        if (path == null || !path.Equals(fiveM, StringComparison.OrdinalIgnoreCase)
                            && !path.StartsWith(Path.Combine(Path.GetDirectoryName(fiveM)!, "FiveM.app") + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) continue;
                        closing |= process.CloseMainWindow();
                    } catch (Exception error) when (error is InvalidOperationException or Win32Exception) {
                        continue;
                    }
                }
        return closing;
    }

    internal static ProcessStartInfo GameStart(string fiveM, string nonce, string? reconnect) {
        ProcessStartInfo result = new(fiveM) { UseShellExecute = false };
        if (reconnect != null) result.ArgumentList.Add("fivem://connect/" + reconnect);
        foreach (string argument in new[] { "+set", "elratec_launch", nonce })
            result.ArgumentList.Add(argument);
        return result;
    }

    /// <summary>
    /// Handles are disposed before returning; any process with a listed name counts, whatever its
    /// path.
    /// </summary>
    private static bool GameActive() {
        foreach (string name in SupportedReaders.ProcessNames()) {
            Process[] processes = Process.GetProcessesByName(name);
            foreach (Process match in processes) match.Dispose();
            if (processes.Length > 0) return true;
        }
        return false;
    }

    private static string Digest(string file) {
        using FileStream stream = File.OpenRead(file);
        // Lowercase hex, the same form as the catalog's digests, so plain string comparison works.
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    private static async Task Save(string route, string file, long expected, string digest, CancellationToken ct, HttpClient? client = null) {
        // Skips the download when an existing file already has the expected length and digest.
        if (File.Exists(file) && new FileInfo(file).Length == expected && Digest(file) == digest) return;
        // A unique name keeps concurrent or leftover partial files from colliding; CreateNew below
        // fails rather than overwrite.
        string part = file + "." + Guid.NewGuid().ToString("N") + ".part";
        try {
            using HttpResponseMessage response = await (client ?? Http).GetAsync(route, HttpCompletionOption.ResponseHeadersRead, ct);
            response.EnsureSuccessStatusCode();
            // A missing Content-Length header also fails here, because null never equals expected.
            if (response.Content.Headers.ContentLength != expected) throw new InvalidDataException("Nesouhlasí délka souboru.");
            await using Stream source = await response.Content.ReadAsStreamAsync(ct);
            {
                await using FileStream output = new(part, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                byte[] block = new byte[256 * 1024];
                long total = 0;
                int read;
                while ((read = await source.ReadAsync(block, ct)) > 0) {
                    total += read;
                    // Stops a body that grows past the declared size; a short body is caught by
                    // the digest check.
                    if (total > expected) throw new InvalidDataException("Neplatná délka přenosu.");
                    await output.WriteAsync(block.AsMemory(0, read), ct);
                }
            }
            if (Digest(part) != digest) throw new InvalidDataException("Poškozený přenos.");
            File.Move(part, file, true);
        } finally {
            // After a successful move the part file no longer exists, and File.Delete does nothing
            // for a missing file.
            File.Delete(part);
        }
    }

    private static async Task<Catalog> ReadCatalog(HttpClient client, CancellationToken ct) {
        Catalog catalog = await client.GetFromJsonAsync<Catalog>("catalog", ct) ?? throw new InvalidDataException("Prázdný katalog.");
        if (catalog.protocol != 1 || !Version.TryParse(catalog.minClient, out Version? minimum) || new Version(VersionText) < minimum)
            throw new InvalidDataException("Server vyžaduje novější ELRATEC. Stáhni aktuální instalátor od správce WP.");
        if (catalog.releases == null || catalog.releases.Length == 0)
            throw new InvalidDataException("Server nyní nemá schválená žádná vydání.");
        // A build of 0 or 1 skips the profile check.
        if (catalog.gameBuild > 1 && !SupportedReaders.Supports(catalog.gameBuild))
            throw new InvalidDataException($"Pro build {catalog.gameBuild} chybí ověřený profil v této verzi ELRATEC.");
        return catalog;
    }

    /// <summary>
    /// Each release must have a 64-hex cipher and index and a size above 1 MiB. The index is
    /// downloaded with an exact size of 1 MiB and checked by hash, while ranges is written as
    /// received. Because mounts is the caller's list, mounts added before a later failure are still
    /// unmounted by Run.
    /// </summary>
    private static async Task Prepare(HttpClient client, Uri origin, Catalog catalog, List<Mount> mounts, CancellationToken ct) {
        string mods = Directory.CreateDirectory(Path.Combine(Local, "FiveM", "FiveM.app", "mods")).FullName;
        string cache = Directory.CreateDirectory(Path.Combine(Home, "packages")).FullName;
        string scratch = Directory.CreateDirectory(Path.Combine(Home, "profiles")).FullName;
        foreach (Release release in catalog.releases) {
            if (!Regex.IsMatch(release.cipher, @"\A[a-f0-9]{64}\z")
                || !Regex.IsMatch(release.index, @"\A[a-f0-9]{64}\z")
                || release.size <= 1024 * 1024) throw new InvalidDataException("Neplatný popis vydání.");
            string dir = Directory.CreateDirectory(Path.Combine(scratch, release.cipher)).FullName;
            string prefix = "r/" + release.cipher + "/";
            await Save(prefix + "index", Path.Combine(dir, "index.bin"), 1024 * 1024, release.index, ct, client);
            byte[] ranges = await client.GetByteArrayAsync(prefix + "ranges", ct);
            File.WriteAllBytes(Path.Combine(dir, "ranges.json"), ranges);
            mounts.Add(new Mount(release, origin, dir, mods, cache));
        }
    }

    /// <summary>
    /// Pairs the public key with this server; in auto mode the launch nonce goes along.
    /// </summary>
    private static async Task<Pair> Pairing(HttpClient http, RSA rsa, string? launch, CancellationToken ct) {
        using HttpResponseMessage response = await http.PostAsJsonAsync("pair",
            new { publicKey = Convert.ToBase64String(rsa.ExportSubjectPublicKeyInfo()), launch }, ct);
        response.EnsureSuccessStatusCode();
        Pair pair = await response.Content.ReadFromJsonAsync<Pair>(ct) ?? throw new InvalidDataException();
        if (!Regex.IsMatch(pair.code, @"\A[0-9a-f]{16}\z") || !Regex.IsMatch(pair.token, @"\A[0-9a-f]{64}\z"))
            throw new InvalidDataException("Neplatná relace.");
        // Sets the token on the passed client, so Poll and Renew requests that follow carry it.
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", pair.token);
        return pair;
    }

    private static async Task Run(string[] args, CancellationToken ct) {
        Directory.CreateDirectory(Home);
        using FileStream single = new(Path.Combine(Home, "session.lock"), FileMode.OpenOrCreate, FileAccess.Write, FileShare.None);
        string settings = Path.Combine(Home, "server.txt");
        string configured = File.Exists(settings) ? File.ReadAllText(settings).Trim() : "";
        // A single argument overrides the saved server.txt address.
        if (!Uri.TryCreate(args.Length == 1 ? args[0] : configured, UriKind.Absolute, out Uri? origin)
            || origin.Scheme != "https"
            || origin.UserInfo != ""
            || origin.AbsolutePath != "/"
            || origin.Query != ""
            || origin.Fragment != "")
            throw new ArgumentException("Zadej HTTPS adresu hráčské služby.");
        Http.BaseAddress = origin;
        Catalog catalog = await ReadCatalog(Http, ct);
        // Runs after the catalog check and before the address is saved, so server.txt changes only
        // when the catalog is accepted and FiveM is closed.
        string fiveM = ClosedGame();
        File.WriteAllText(settings, origin.AbsoluteUri);
        List<Mount> mounts = [];
        try {
            await Prepare(Http, origin, catalog, mounts, ct);
            using RSA rsa = RSA.Create(2048);
            Pair pair = await Pairing(Http, rsa, null, ct);
            Console.WriteLine("Připoj se k serveru. Pokud automatické spárování neproběhne, na hráčském PC ve FiveM konzoli F8 zadej:");
            Console.WriteLine("elratec " + pair.code);
            ProcessStartInfo start = new(fiveM) { UseShellExecute = false };
            foreach (string argument in new[] { "+set", "elratec_session_code", pair.code })
                start.ArgumentList.Add(argument);
            using Process game = Process.Start(start)!;
            // Zero means the game is present. If it vanishes at second 100, the loop returns once
            // now reaches 115; a reappearance resets the count.
            long absentSince = 0;
            DateTimeOffset pairingDeadline = DateTimeOffset.UtcNow.AddMinutes(10);
            bool confirmed = false;
            while (!ct.IsCancellationRequested) {
                long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                if (GameActive()) absentSince = 0;
                else if (absentSince == 0) absentSince = now;
                else if (now - absentSince >= 15) return;
                confirmed = await Poll(Http, rsa, mounts, now, pairingDeadline, confirmed, ct);
            }
        } finally {
            // Runs on return, on cancellation and on failure, so prepared mounts are always
            // released.
            Unmount(mounts);
        }
    }

    /// <summary>
    /// The installed game, which must not be running yet.
    /// </summary>
    private static string ClosedGame() {
        string fiveM = Path.Combine(Local, "FiveM", "FiveM.exe");
        if (!File.Exists(fiveM) || GameActive())
            throw new IOException("Před spuštěním ELRATEC ukonči FiveM. Klient používá standardní instalaci FiveM.");
        return fiveM;
    }

    private static void Unmount(List<Mount> mounts) {
        // Disposes in reverse order of creation.
        foreach (Mount mount in mounts.AsEnumerable().Reverse()) mount.Dispose();
        mounts.Clear();
    }

    /// <summary>
    /// One round of polling: until the game has confirmed the pairing, its status is asked; after
    /// that the grants are renewed. Returns whether the pairing is confirmed.
    /// </summary>
    private static async Task<bool> Poll(HttpClient http, RSA rsa, List<Mount> mounts, long now, DateTimeOffset pairingDeadline, bool confirmed, CancellationToken ct) {
        if (!confirmed) {
            // The ten-minute deadline applies only until the pairing is confirmed.
            if (DateTimeOffset.UtcNow > pairingDeadline)
                throw new TimeoutException("Platnost párování vypršela.");
            PairStatus? status = await http.GetFromJsonAsync<PairStatus>("status", ct);
            confirmed = status?.paired ?? false;
            if (!confirmed) { await Task.Delay(2000, ct); return false; }
        }
        await Renew(http, rsa, mounts, now, pairingDeadline, ct);
        // Polls every 2 seconds while any mount has a NextGrant of 0, and every 10 seconds
        // otherwise.
        await Task.Delay(mounts.Any(m => m.NextGrant == 0) ? 2000 : 10000, ct);
        return true;
    }

    private static async Task<int> Main(string[] args) {
        if (args is [ "--version" ]) {
            Console.WriteLine(VersionText);
            return 0;
        }
        using CancellationTokenSource cancel = new();
        // Cancelling the event keeps the process alive, so the token stops the loops and the
        // finally blocks can unmount.
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; cancel.Cancel(); };
        try {
            // Auto mode runs for "--auto", or with no arguments when network.txt exists or
            // server.txt is missing. With no arguments and only server.txt present, Run is used.
            if (args is [ "--auto" ] || (args.Length == 0 && (File.Exists(Path.Combine(Home, "network.txt"))
                || !File.Exists(Path.Combine(Home, "server.txt")))))
                await AutoPlay(cancel.Token);
            else await Run(args, cancel.Token);
            return 0;
        } catch (OperationCanceledException) when (cancel.IsCancellationRequested) {
            return 0;
        } catch (Exception error) {
            Console.Error.WriteLine("ELRATEC | " + error.GetBaseException().Message);
            // Waits for Enter only when a person is at the console.
            if (!Console.IsInputRedirected) { Console.WriteLine("Enter pro zavření."); Console.ReadLine(); }
            return 1;
        }
    }
}
