/*
 * Keeps the game tied to the releases of the server it joins. AutoPlay starts the game with a
 * random launch nonce and polls the portal until that nonce is reported with a server tag. It then
 * reads that server's catalog, and when the server or its releases differ from what was prepared,
 * it unmounts, prepares the new releases and restarts the game with a fresh nonce. Otherwise it
 * pairs once per launch and polls. Renew handles the mounts whose grant is due: it decrypts each
 * grant with the RSA key, downloads the package before a mount's first unlock and schedules the
 * next grant.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

internal static partial class Program {
    /// <summary>
    /// Asks for a grant for each mount that is due. A refused grant locks the mount; the package is
    /// saved before a locked mount's unlock, and the next grant falls at half of this one's life.
    /// </summary>
    internal static async Task Renew(HttpClient http, RSA rsa, List<Mount> mounts, long now, DateTimeOffset pairingDeadline, CancellationToken ct) {
        // A mount whose NextGrant is still 0 counts as due whenever now is positive.
        foreach (Mount mount in mounts.Where(m => m.NextGrant <= now)) {
            string prefix = "r/" + mount.Release.cipher + "/";
            using HttpResponseMessage response = await http.PostAsync(prefix + "grant", null, ct);
            // A 403 locks the mount and leaves NextGrant unchanged, so the same mount is asked
            // again on the next call.
            if (response.StatusCode == HttpStatusCode.Forbidden) {
                mount.Lock();
                continue;
            }
            response.EnsureSuccessStatusCode();
            Grant grant = await response.Content.ReadFromJsonAsync<Grant>(ct) ?? throw new InvalidDataException();
            byte[] material = rsa.Decrypt(Convert.FromBase64String(grant.wrapped), RSAEncryptionPadding.OaepSHA256);
            try {
                // The check sits inside the try so that the decrypted material is wiped even when
                // it throws.
                if (grant.expires <= now || material.Length != 64) throw new InvalidDataException("Neplatné oprávnění od hráčské služby.");
                // The package holds a 32-byte header and one 16-byte tag per 64 KiB page.
                if (!mount.Unlocked)
                    await Save(prefix + "package", mount.Cache, 32 + mount.Release.size + 16 * ((mount.Release.size + 65535L) / 65536), mount.Release.cipher, ct, http);
                // Unlock runs only after Save returns, so a failed download leaves the mount
                // locked. For a size of 1,300,000 there are 20 pages, and the package is 32 +
                // 1,300,000 + 320 = 1,300,352 bytes.
                mount.Unlock(material);
            } finally {
                CryptographicOperations.ZeroMemory(material);
            }
            // For a grant that expires 120 s from now, the next request falls at now + 60. Integer
            // division makes 121 s give 60 as well.
            mount.NextGrant = now + (grant.expires - now) / 2;
        }
        // Past the pairing deadline, any mount that was never granted ends the run. This includes
        // one that kept getting 403.
        if (now > pairingDeadline.ToUnixTimeSeconds() && mounts.Any(m => m.NextGrant == 0))
            throw new TimeoutException("Platnost párování vypršela.");
    }

    /// <summary>
    /// Starts the game with a launch nonce, prepares the releases of the server it joins and
    /// restarts the game there whenever the joined server or its releases change.
    /// </summary>
    private static async Task AutoPlay(CancellationToken ct) {
        // Home must exist before session.lock is opened, and FileShare.None keeps a second
        // instance from opening the lock while this one runs.
        Directory.CreateDirectory(Home);
        using FileStream single = new(Path.Combine(Home, "session.lock"), FileMode.OpenOrCreate, FileAccess.Write, FileShare.None);
        string fiveM = ClosedGame();
        Dictionary<string, PlayerServer> servers = await DirectoryEntries(ct);
        using HttpClient portal = Client(HttpsOrigin(File.ReadAllText(Path.Combine(Home, "network.txt")).Trim(), true));
        Dictionary<string, HttpClient> clients = [];
        List<Mount> mounts = [];
        try {
            using RSA rsa = RSA.Create(2048);
            static string Nonce() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
            // An empty preparedTag and an empty prepared list mean nothing has been prepared yet.
            string nonce = Nonce(), preparedTag = "";
            DateTime launched = DateTime.UtcNow;
            Process.Start(GameStart(fiveM, nonce, null))!.Dispose();
            IEnumerable<Release> prepared = [];
            long absentSince = 0;
            DateTimeOffset pairingDeadline = default;
            bool paired = false, confirmed = false;
            while (!ct.IsCancellationRequested) {
                long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                // The run ends once the game has been seen absent for 15 seconds in a row.
                if (GameActive()) absentSince = 0;
                else if (absentSince == 0) absentSince = now;
                else if (now - absentSince >= 15) return;
                using HttpResponseMessage joined = await portal.GetAsync("api/player-launch/" + nonce, ct);
                // A 404 means the portal has not yet seen this nonce join a server, so the loop
                // waits 2 s and asks again.
                if (joined.StatusCode == HttpStatusCode.NotFound) { await Task.Delay(2000, ct); continue; }
                joined.EnsureSuccessStatusCode();
                string tag = (await joined.Content.ReadFromJsonAsync<JsonElement>(ct)).GetProperty("tag").GetString() ?? "";
                // A tag missing from the directory entries ends the run instead of contacting an
                // unlisted server.
                if (!servers.TryGetValue(tag, out PlayerServer? server)) throw new InvalidDataException("Hra se připojila k serveru mimo síť ELRATEC.");
                // There is one client per tag, reused across iterations and disposed in the
                // finally block.
                if (!clients.TryGetValue(tag, out HttpClient? http)) clients.Add(tag, http = Client(HttpsOrigin(server.origin)));
                Catalog catalog = await ServerCatalog(http, server, ct);
                // The old mounts are removed before the new ones are prepared. The game is
                // restarted only after it has ended, and the pairing state is reset for the new
                // launch.
                if (NeedsRestart(preparedTag, tag, prepared, catalog)) {
                    Unmount(mounts);
                    await Prepare(http, http.BaseAddress!, catalog, mounts, ct);
                    (preparedTag, prepared) = (tag, catalog.releases);
                    if (!ClosingGame(fiveM, launched)) Console.WriteLine("Ukonči FiveM. ELRATEC ho znovu spustí s archivy vybraného serveru.");
                    while (GameActive()) await Task.Delay(1000, ct);
                    // A fresh nonce makes the next portal lookup answer for this launch only.
                    nonce = Nonce();
                    launched = DateTime.UtcNow;
                    Process.Start(GameStart(fiveM, nonce, catalog.joinCode))!.Dispose();
                    (paired, confirmed, absentSince) = (false, false, 0);
                    continue;
                }
                // Pairing runs once per launch, and its 10-minute deadline bounds how long Renew
                // tolerates mounts that are never granted.
                if (!paired) {
                    await Pairing(http, rsa, nonce, ct);
                    (paired, pairingDeadline) = (true, DateTimeOffset.UtcNow.AddMinutes(10));
                }
                confirmed = await Poll(http, rsa, mounts, now, pairingDeadline, confirmed, ct);
            }
        } finally {
            // This runs on return, error or cancellation alike; the portal client is disposed by
            // its using declaration.
            Unmount(mounts);
            foreach (HttpClient http in clients.Values) http.Dispose();
        }
    }
}
