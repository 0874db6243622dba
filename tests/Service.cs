using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

/// <summary>
/// Starts the stand-in player service on free ports, with the certificate that this test process
/// trusts through SSL_CERT_FILE.
/// </summary>
public static class Service {
    public static readonly string Scratch = Directory.CreateTempSubdirectory("elratec-tests-").FullName;
    public static readonly string Certificate = Path.Combine(Scratch, "service.pem");
    [DllImport("libc")] static extern int setenv(string name, string value, int overwrite);
    // For this process's TLS (OpenSSL reads the native environment) and the processes it starts.
    [ModuleInitializer]
    internal static void Trust() {
        foreach ((string name, string value) in new[] { ("SSL_CERT_FILE", Certificate), ("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Scratch, "data")).FullName) }) {
            setenv(name, value, 1);
            Environment.SetEnvironmentVariable(name, value);
        }
    }
    public static string Folder(string name) => typeof(Service).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == name).Value!;
    public static int FreePort() {
        using TcpListener listener = new(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }
    /// <summary>An archive of random bytes over 1 MiB and its asset ranges, both in Scratch.</summary>
    public static string[] Archive(string name, int size) {
        string archive = Path.Combine(Scratch, name + ".rpf"), ranges = archive + ".json";
        File.WriteAllBytes(archive, RandomNumberGenerator.GetBytes(size));
        File.WriteAllText(ranges, $"[{{\"Name\":\"{name}.yft\",\"Start\":1048576,\"Size\":{size - 1048576}}}]");
        return [archive, ranges];
    }

    /// <summary>The stand-in service, once it has printed its last server.</summary>
    public static Running Start(params string[] args) {
        Running service = new("dotnet", [Path.Combine(Folder("PlayerService"), "PlayerService.dll"), "--cert", Certificate, .. args]);
        service.Wait(line => line.StartsWith("server https://127.0.0.1:" + args[Array.LastIndexOf(args, "--server") + 1]));
        return service;
    }
}

/// <summary>A process started with the given arguments, and the lines that it prints.</summary>
public sealed class Running : IDisposable {
    public readonly Process Process;
    readonly List<string> lines = [];
    public Running(string file, params string[] args) {
        ProcessStartInfo start = new(file) { RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true, UseShellExecute = false };
        foreach (string argument in args) start.ArgumentList.Add(argument);
        Process = Process.Start(start)!;
        DataReceivedEventHandler keep = (_, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
        Process.OutputDataReceived += keep;
        Process.ErrorDataReceived += keep;
        Process.BeginOutputReadLine();
        Process.BeginErrorReadLine();
    }
    public int Printed { get { lock (lines) return lines.Count; } }
    /// <summary>The first line printed from line number <paramref name="from"/> on that matches, waiting for it up to 60 s.</summary>
    public string Wait(Func<string, bool> match, int from = 0) {
        string? found = null;
        Until(() => { lock (lines) return (found = lines.Skip(from).FirstOrDefault(match)) != null; });
        return found!;
    }
    /// <summary>Waits up to 60 s for the condition.</summary>
    public static void Until(Func<bool> condition) {
        for (Stopwatch watch = Stopwatch.StartNew(); !condition(); Thread.Sleep(100))
            if (watch.Elapsed > TimeSpan.FromSeconds(60)) throw new TimeoutException();
    }
    public void Dispose() {
        if (!Process.HasExited) Process.Kill(true);
        Process.WaitForExit();
        Process.Dispose();
    }
}
