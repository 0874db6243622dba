using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Microsoft.Win32.SafeHandles;

/// <summary>
/// Decides whether a process may open the archive by resolving its executable path from the process
/// id, looking that path up in a table of allowed paths, and comparing the SHA-256 of the
/// executable file with the uppercase hex hashes listed for it. Any failure to open, query or hash
/// counts as a denial, and only the first 20 denials are logged.
/// </summary>
internal sealed class ReaderGate{
    public const string Profile="ELRATEC-1.0.0-Legacy-3323";
    private static readonly string FiveM=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"FiveM");
    private readonly Dictionary<string,string[]> images=SupportedReaders.Paths(FiveM);long denied;
    [DllImport("kernel32.dll")]private static extern SafeProcessHandle OpenProcess(uint access,bool inheritHandle,int processId);
    [DllImport("kernel32.dll",CharSet=CharSet.Unicode,ExactSpelling=true)]private static extern bool QueryFullProcessImageNameW(SafeProcessHandle process,uint flags,System.Text.StringBuilder name,ref int size);
    public bool Allows(int pid){string result="unknown";try{using var process=OpenProcess(0x1000,false,pid);int size=32768;var text=new System.Text.StringBuilder(size);if(!process.IsInvalid&&QueryFullProcessImageNameW(process,0,text,ref size)){string path=text.ToString();result=Path.GetFileName(path);if(images.TryGetValue(path,out var allowed)){using var image=File.OpenRead(path);if(Array.IndexOf(allowed,Convert.ToHexString(SHA256.HashData(image)))>=0)return true;}}}catch(Exception ex) when(ex is IOException or UnauthorizedAccessException or System.Security.SecurityException){}if(Interlocked.Increment(ref denied)<=20)Console.Error.WriteLine($"ELRATEC OPEN DENIED | pid={pid} image={result}");return false;}
}
