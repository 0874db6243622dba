/*
 * Starts a provider process that serves a release's volume, then symlinks a mods-folder file to a
 * file inside that volume. The constructor sends "locked" and waits for "READY", and stops the
 * process if that step or the link creation fails. Unlock and Lock send line commands on standard
 * input and check the single reply line. Dispose removes the link only if it still points at the
 * volume file, then closes input and kills the process if it has not exited within 15 seconds.
 */
using System.Diagnostics;

sealed class Mount : IDisposable
{
    readonly Process process;
    readonly string link;
    readonly string target;
    public readonly Release Release;
    public readonly string Cache;
    public long NextGrant;
    public bool Unlocked { get; private set; }

    public Mount(Release release, Uri origin, string scratch, string mods, string cache)
    {
        Release = release;
        Cache = Path.Combine(cache, release.cipher + ".wpap");
        link = Path.Combine(mods, "WPAP-" + release.cipher + ".rpf");
        var volume = Path.Combine(scratch, "volume");
        target = Path.Combine(volume, "elratec_external_test.rpf");
        // An existing link that points at the volume file while that file is absent is removed
        // first, because CreateSymbolicLink fails when the link path already exists.
        if (new FileInfo(link).LinkTarget == target && !File.Exists(target)) File.Delete(link);
        var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "WPAP.Provider.exe"))
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            CreateNoWindow = true
        };
        foreach (var argument in new[] { volume, Cache, Path.Combine(scratch, "ranges.json"), Path.Combine(scratch, "index.bin"), release.size.ToString(), release.cipher })
            start.ArgumentList.Add(argument);
        start.Environment["ELRATEC_KEY_SERVICE"] = new Uri(origin, "r/" + release.cipher + "/").AbsoluteUri;
        process = Process.Start(start) ?? throw new IOException("WinFsp se nespustil.");
        try
        {
            Command("locked", "READY");
            File.CreateSymbolicLink(link, target);
        }
        catch
        {
            Stop();
            throw;
        }
    }

    void Command(string command, string expected)
    {
        process.StandardInput.WriteLine(command);
        process.StandardInput.Flush();
        // Any reply other than the expected text throws, including null at end of stream; waiting
        // longer than 30 seconds throws TimeoutException.
        if (process.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(30)).GetAwaiter().GetResult() != expected)
            throw new IOException("WinFsp nepotvrdil připojení nebo klíč.");
    }

    public void Unlock(byte[] material)
    {
        Command("unlock " + Convert.ToBase64String(material), "UNLOCKED");
        Unlocked = true;
    }

    public void Lock()
    {
        if (Unlocked) Command("lock", "LOCKED");
        Unlocked = false;
        NextGrant = 0;
    }

    void Stop()
    {
        try
        {
            process.StandardInput.Close();
            if (!process.WaitForExit(15000))
            {
                process.Kill();
                process.WaitForExit();
            }
        }
        finally
        {
            process.Dispose();
        }
    }

    public void Dispose()
    {
        try
        {
            if (new FileInfo(link).LinkTarget == target) File.Delete(link);
        }
        finally
        {
            Stop();
        }
    }
}
