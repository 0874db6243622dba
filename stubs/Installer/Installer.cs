// Stand-in for the two installers that Setup bundles and for Windows Installer, in one program.
// As "dotnet-runtime.exe /install ..." it puts coreclr.dll where Setup looks for .NET 10
// (<ProgramFiles>/dotnet/shared/Microsoft.NETCore.App/10.0.0); as "msiexec.exe /i <msi> ..." it
// unpacks the package (a zip in this stand-in) into <ProgramFilesX86>/WinFsp. Under Mono those
// folders are empty names, so both land in the working folder.
using System;
using System.IO;
using System.IO.Compression;

static class Installer
{
    static int Main(string[] args)
    {
        if (args.Length > 0 && args[0] == "/install")
        {
            var runtime = Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "dotnet", "shared", "Microsoft.NETCore.App", "10.0.0"));
            File.WriteAllBytes(Path.Combine(runtime.FullName, "coreclr.dll"), new byte[0]);
            return 0;
        }
        if (args.Length > 1 && args[0] == "/i")
        {
            var target = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "WinFsp");
            using (var package = ZipFile.OpenRead(args[1]))
                foreach (var entry in package.Entries)
                {
                    var file = Path.Combine(target, entry.FullName);
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file)));
                    entry.ExtractToFile(file, true);
                }
            return 0;
        }
        Console.Error.WriteLine("dotnet-runtime.exe /install | msiexec.exe /i <package.msi>");
        // ERROR_INVALID_COMMAND_LINE
        return 1639;
    }
}
