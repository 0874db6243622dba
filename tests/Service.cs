using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

/// <summary>
/// Starts the stand-in player service on free ports, with the certificate that this test process
/// trusts through SSL_CERT_FILE, and keeps the lines it prints.
/// </summary>
public sealed class Service : IDisposable {
    public static readonly string Scratch = Directory.CreateTempSubdirectory("elratec-tests-").FullName;
    public static readonly string Certificate = Path.Combine(Scratch, "service.pem");
    [DllImport("libc")] static extern int setenv(string name, string value, int overwrite);
    /// <summary>
    /// Set for this process's TLS (OpenSSL reads the native environment) and for the processes it
    /// starts; a test run's data stays in Scratch.
    /// </summary>
    [ModuleInitializer]
    internal static void Trust() {
        foreach ((string name, string value) in new[] { ("SSL_CERT_FILE", Certificate), ("XDG_DATA_HOME", Path.Combine(Scratch, "data")) }) {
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

    readonly Process process;
    readonly List<string> lines = [];
    public Service(params string[] args) {
        ProcessStartInfo start = new("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
        foreach (string argument in (string[])[Path.Combine(Folder("PlayerService"), "PlayerService.dll"), "--cert", Certificate, .. args])
            start.ArgumentList.Add(argument);
        process = Process.Start(start)!;
        process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
        process.BeginOutputReadLine();
        Wait(line => line.StartsWith("server https://127.0.0.1:" + args[Array.LastIndexOf(args, "--server") + 1]));
    }
    /// <summary>The first line printed that matches, waiting for it up to 60 s.</summary>
    public string Wait(Func<string, bool> match) {
        for (Stopwatch watch = Stopwatch.StartNew(); watch.Elapsed < TimeSpan.FromSeconds(60); Thread.Sleep(100))
            lock (lines) if (lines.FirstOrDefault(match) is { } line) return line;
        throw new TimeoutException("The player service printed no such line.");
    }
    public void Dispose() {
        process.Kill();
        process.WaitForExit();
        process.Dispose();
    }
}
