/*
 * Installs a player application for the current user. It checks for a .NET 10 x64 runtime and
 * WinFsp, and runs the embedded installer for each one that is missing after checking it against
 * an embedded SHA-256 value. It then unpacks the embedded player.zip into a version folder whose
 * name is built from hashes and adds a Start menu shortcut. Main either runs a --check self-test
 * or shows SetupWizard, passing it the install root and the Programs folder. IOException and
 * InvalidDataException messages are shown to the user in a message box.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows.Forms;
using Microsoft.Win32;

static class Setup {
    static readonly string RuntimeRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "dotnet", "shared", "Microsoft.NETCore.App");

    /// <summary>
    /// Reads InstallDir from the WOW6432Node key. When the key or the value is missing, it falls
    /// back to a WinFsp folder under Program Files (x86).
    /// </summary>
    static string WinFspRoot() {
        using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\WinFsp")) {
            var path = key == null ? null : key.GetValue("InstallDir") as string;
            return path ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "WinFsp");
        }
    }
    /// <summary>
    /// Counts as installed only when some 10.* version folder holds coreclr.dll, so an empty
    /// leftover folder is not enough.
    /// </summary>
    internal static bool Runtime() {
        return Directory.Exists(RuntimeRoot) && Array.Exists(Directory.GetDirectories(RuntimeRoot, "10.*"), p => File.Exists(Path.Combine(p, "coreclr.dll")));
    }
    /// <summary>
    /// Requires the x64 native DLL and the managed assembly at major version 2 or higher. A file
    /// that is not a valid assembly makes GetAssemblyName throw BadImageFormatException, which is
    /// reported as not installed.
    /// </summary>
    internal static bool Driver() {
        var agent = Path.Combine(WinFspRoot(), "bin", "winfsp-msil.dll");
        try {
            return File.Exists(Path.Combine(WinFspRoot(), "bin", "winfsp-x64.dll")) && File.Exists(agent) && AssemblyName.GetAssemblyName(agent).Version.Major >= 2;
        } catch (BadImageFormatException) { return false; }
    }
    /// <summary>
    /// The expected hash comes from the resource named after the package plus ".sha256". It is
    /// trimmed so that a trailing newline does not break the comparison with Hash's lowercase hex.
    /// </summary>
    static void VerifyPackage(string name, Stream package) {
        using (var reader = new StreamReader(typeof(Setup).Assembly.GetManifestResourceStream(name + ".sha256")))
            if (Hash(package) != reader.ReadToEnd().Trim()) throw new InvalidDataException(
                "Přiložený instalátor " + name + " má nesprávný kontrolní součet. Stáhni WPAP-Setup.exe znovu.");
    }
    static void InstallPackage(string name, string title) {
        // Each call gets a fresh GUID folder, so the CreateNew copy below cannot collide with a
        // file left by another run.
        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "WPAP-" + Guid.NewGuid().ToString("N"))).FullName;
        var local = Path.Combine(folder, name);
        try {
            using (var source = typeof(Setup).Assembly.GetManifestResourceStream(name))
            using (var destination = new FileStream(local, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                source.CopyTo(destination);
            // Hashes the copy on disk, which is the file that is actually executed. The file stays
            // open with read-only sharing for the whole install run.
            using (var verified = File.OpenRead(local)) {
                VerifyPackage(name, verified);
                var msi = name.EndsWith(".msi", StringComparison.OrdinalIgnoreCase);
                var start = new ProcessStartInfo {
                    FileName = msi ? Path.Combine(Environment.SystemDirectory, "msiexec.exe") : local,
                    Arguments = msi ? "/i \"" + local + "\" /passive /norestart" : "/install /passive /norestart",
                    WorkingDirectory = Environment.SystemDirectory,
                    UseShellExecute = true
                };
                // Only msiexec is started with the runas verb. The runtime installer is launched
                // directly.
                if (msi) start.Verb = "runas";
                using (var process = Process.Start(start)) {
                    process.WaitForExit();
                    // 3010 and 1641 are the Windows Installer codes for restart required and
                    // restart started. 1602 is user cancel, and 0x80070642 is the same code in
                    // HRESULT form.
                    if (process.ExitCode == 3010 || process.ExitCode == 1641)
                        throw new IOException(title + " vyžaduje restart Windows. Potom znovu otevři WPAP-Setup.exe.");
                    if (process.ExitCode == 1602 || process.ExitCode == unchecked((int)0x80070642))
                        throw new IOException("Instalace " + title + " byla zrušena.");
                    if (process.ExitCode != 0) throw new IOException("Instalace " + title + " skončila s kódem 0x" + process.ExitCode.ToString("X8") + ".");
                }
            }
        } catch (Win32Exception ex) {
            // 1223 is ERROR_CANCELLED, which is raised when the elevation prompt is declined.
            if (ex.NativeErrorCode == 1223) throw new IOException("Instalace " + title + " byla zrušena před udělením oprávnění.");
            throw;
        } finally {
            // Cleanup errors are ignored. The non-recursive Directory.Delete succeeds only once
            // the file is gone.
            try { File.Delete(local); Directory.Delete(folder); }
            catch (IOException) { }
        }
    }
    /// <summary>
    /// Returns 64 lowercase hex characters, with the dashes from BitConverter removed.
    /// </summary>
    static string Hash(Stream stream) {
        using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
    }

    internal static string InstallPlayer(string root, string programs, Action<string> report) {
        report("Kontroluji .NET 10 x64 a WinFsp…");
        string tag;
        using (var packageStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("player.zip")) {
            tag = Hash(packageStream);
            if (!Runtime()) { report("Instaluji přiložený .NET 10 Runtime x64 od Microsoftu…"); InstallPackage("dotnet-runtime.exe", ".NET 10 Runtime x64"); }
            if (!Driver()) { report("Instaluji přiložený balíček WinFsp…"); InstallPackage("winfsp.msi", "WinFsp"); }
            // Checks again after the installers have run, because an installer that exits with 0
            // does not prove that detection now succeeds.
            if (!Runtime() || !Driver()) throw new IOException("Závislosti nejsou připravené. Po restartu znovu spusť instalátor.");

            report("Instaluji hráčské soubory…");
            Directory.CreateDirectory(root);
            var agentPath = Path.Combine(WinFspRoot(), "bin", "winfsp-msil.dll");
            string agentTag;
            using (var verified = File.OpenRead(agentPath)) agentTag = Hash(verified).Substring(0, 12);
            // A name looks like 1.1.0-<16 hex of zip>-<12 hex of agent>. A new payload or a new
            // WinFsp assembly therefore gets a separate folder.
            var final = Path.Combine(root, "1.1.0-" + tag.Substring(0, 16) + "-" + agentTag);
            // The staging folder sits inside root, so Directory.Move renames it on the same
            // volume.
            var staging = Path.Combine(root, Guid.NewGuid().ToString("N")); Directory.CreateDirectory(staging);
            try {
                // Rewinds the stream, because Hash read it to the end.
                packageStream.Position = 0;
                using (var package = new ZipArchive(packageStream, ZipArchiveMode.Read))
                    foreach (var entry in package.Entries) {
                        // Rejects any entry that has a directory part, such as sub/x or ..\x, so
                        // all files land flat in staging.
                        if (entry.FullName != Path.GetFileName(entry.FullName)) throw new InvalidDataException();
                        entry.ExtractToFile(Path.Combine(staging, entry.FullName));
                    }
                File.Copy(agentPath, Path.Combine(staging, "winfsp-msil.dll"));
                // If the folder already exists, each staged file must match the installed file by
                // hash, or installation stops.
                if (!Directory.Exists(final)) Directory.Move(staging, final);
                else foreach (var file in Directory.GetFiles(staging)) using (var source = File.OpenRead(file))
                        using (var destination = File.OpenRead(Path.Combine(final, Path.GetFileName(file))))
                            if (Hash(source) != Hash(destination)) throw new InvalidDataException("Existující instalace je poškozená.");
            } finally { if (Directory.Exists(staging)) Directory.Delete(staging, true); }

            report("Vytvářím zástupce v nabídce Start…");
            // Creates the shortcut through the WScript.Shell COM object using late binding. Saving
            // replaces any existing shortcut with the same name.
            dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
            dynamic link = shell.CreateShortcut(Path.Combine(programs, "WP Asset Protection.lnk"));
            link.TargetPath = Path.Combine(final, "ELRATEC.exe");
            link.IconLocation = Path.Combine(final, "ELRATEC.exe") + ",0";
            link.WorkingDirectory = final;
            link.Save();
            return final;
        }
    }

    [STAThread]
    static int Main(string[] args) {
        // The self-test verifies both embedded packages and checks that player.zip is present and
        // non-empty. It then prints what is detected without installing anything.
        if (args.Length == 1 && args[0] == "--check") {
            foreach (var package in new[]{"dotnet-runtime.exe", "winfsp.msi"})
                using (var verified = typeof(Setup).Assembly.GetManifestResourceStream(package)) VerifyPackage(package, verified);
            using (var payload = Assembly.GetExecutingAssembly().GetManifestResourceStream("player.zip"))
                if (payload == null || payload.Length == 0) return 1;
            Console.WriteLine("WPAP Setup 1.1.0 | .NET 10 x64: " + Runtime() + " | WinFsp: " + Driver());
            return 0;
        }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WP Asset Protection", "app");
        try {
            using (var wizard = new SetupWizard(root, Environment.GetFolderPath(Environment.SpecialFolder.Programs))) {
                Application.Run(wizard);
                return wizard.ExitCode;
            }
        } catch (IOException ex) {
            MessageBox.Show(ex.Message, "Instalace WP Asset Protection");
            return 1;
        } catch (InvalidDataException ex) {
            MessageBox.Show(ex.Message, "Instalace WP Asset Protection");
            return 1;
        }
    }
}
