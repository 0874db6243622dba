/*
 * Mounts a single read-only encrypted archive as a WinFsp drive and drives it through a line
 * protocol on standard input and output. Program checks the arguments and asset ranges, builds
 * EncryptedPages, installs a key from the first input line unless that line is "locked", mounts
 * VehicleFs and prints READY. VehicleFs shows one root directory with one file; each open of that
 * file asks ReaderGate whether the calling process may read, and each read goes to
 * EncryptedPages.TryRead. Counters are updated with Interlocked so the "status" command can read
 * them while reads run.
 */
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using Fsp;
using VolumeInfo = Fsp.Interop.VolumeInfo;
using FileInfo = Fsp.Interop.FileInfo;

/// <summary>
/// Start and Size are plaintext offsets of a named asset, used only to label log lines.
/// </summary>
internal sealed record AssetRange(string Name,int Start,int Size);

internal sealed class VehicleFs(EncryptedPages pages,AssetRange[] ranges) : FileSystemBase
{
    private const string Name="elratec_external_test.rpf";
    private readonly EncryptedPages pages=pages;
    private readonly AssetRange[] ranges=ranges;
    /// <summary>
    /// Owner is the current user and group is SYSTEM, under a protected DACL that grants only file
    /// read and execute to the current user and SYSTEM.
    /// </summary>
    private readonly byte[] security=CreateDescriptor();
    private long reads,assetReads,rejects,lockedReads;
    private readonly ReaderGate readers=new();
    public string Counts=>$"READS {Interlocked.Read(ref reads)} ASSET_READS {Interlocked.Read(ref assetReads)} REJECTS {Interlocked.Read(ref rejects)} LOCKED_READS {Interlocked.Read(ref lockedReads)}";
    private readonly ulong time=(ulong)DateTime.UtcNow.ToFileTimeUtc();
    private static byte[] CreateDescriptor()
    {
        string sid=WindowsIdentity.GetCurrent().User!.Value;
        var descriptor=new RawSecurityDescriptor($"O:{sid}G:SYD:P(A;;FRFX;;;{sid})(A;;FRFX;;;SY)");
        byte[] raw=new byte[descriptor.BinaryLength]; descriptor.GetBinaryForm(raw,0); return raw;
    }
    public override int Init(object host)
    {
        var h=(FileSystemHost)host;
        // A FileInfoTimeout of zero stops metadata caching, so every query reaches this class.
        h.SectorSize=512;h.SectorsPerAllocationUnit=8;h.CasePreservedNames=true;h.UnicodeOnDisk=true;h.FileInfoTimeout=0;
        h.FlushAndPurgeOnCleanup=true;h.FileSystemName="ELRATEC"; return STATUS_SUCCESS;
    }
    public override int GetVolumeInfo(out VolumeInfo info){info=new VolumeInfo();info.TotalSize=(ulong)pages.Size;info.SetVolumeLabel("ELRATEC");return STATUS_SUCCESS;}
    /// <summary>
    /// Node 0 is the root, node 1 is the archive file, and -1 means the name is not found; the file
    /// name is compared without regard to case.
    /// </summary>
    private static int Lookup(string path)=>path=="\\"?0:string.Equals(path,"\\"+Name,StringComparison.OrdinalIgnoreCase)?1:-1;
    private FileInfo Info(int node)
    {
        ulong size=node==1 ? (ulong)pages.Size : 0;
        return new FileInfo
        {
            FileAttributes=node==0 ? (uint)FileAttributes.Directory : (uint)FileAttributes.ReadOnly,
            FileSize=size,AllocationSize=(size+4095)/4096*4096,IndexNumber=(ulong)node+1,
            CreationTime=time,LastAccessTime=time,LastWriteTime=time,ChangeTime=time
        };
    }
    public override int GetSecurityByName(string path,out uint attributes,ref byte[]? descriptor)
    {
        int node=Lookup(path); attributes=0; if(node<0) return unchecked((int)0xC0000034);
        attributes=Info(node).FileAttributes;if(descriptor!=null)descriptor=security;return STATUS_SUCCESS;
    }
    public override int GetSecurity(object node,object? handle,ref byte[]? descriptor){descriptor=security;return STATUS_SUCCESS;}
    public override int Open(string path,uint options,uint access,out object? node,out object? handle,out FileInfo info,out string? normalized)
    {
        node=handle=null;info=new FileInfo();normalized=null;int n=Lookup(path);if(n<0)return unchecked((int)0xC0000034);
        // Any requested access that shares a bit with the fixed mask is refused. Only the archive
        // file checks the caller's process; its id is kept as the handle and shown in read logs.
        if((access&0xD0156)!=0)return unchecked((int)0xC0000022);int process=GetOperationProcessId();if(n==1&&!readers.Allows(process))return unchecked((int)0xC0000022);node=n;handle=process;info=Info(n);return STATUS_SUCCESS;
    }
    public override int GetFileInfo(object node,object? handle,out FileInfo info){info=Info((int)node);return STATUS_SUCCESS;}
    public override bool ReadDirectoryEntry(object node,object? handle,string pattern,string? marker,ref object? context,out string name,out FileInfo info)
    {
        // The root holds exactly one entry, returned on the first call; a marker at or past the
        // name means it has already been listed.
        name=null!;info=new FileInfo();if((int)node!=0||context!=null||(marker!=null&&string.Compare(marker,Name,StringComparison.OrdinalIgnoreCase)>=0))return false;
        context=true;name=Name;info=Info(1);return true;
    }
    public override unsafe int Read(object node,object? handle,IntPtr buffer,ulong offset,uint length,out uint count)
    {
        count=0; if((int)node!=1)return unchecked((int)0xC00000BA);if(offset>=(ulong)pages.Size)return unchecked((int)0xC0000011);
        // offset is below Size, which is an int, so the casts cannot overflow; for example offset
        // 99000 with length 4096 and Size 100000 gives len 1000.
        int start=(int)offset;int len=(int)Math.Min(length,(ulong)pages.Size-offset);
        // A false result means no key is active or the online read failed; only the first such
        // read is logged. An authentication failure counts as a reject.
        try{if(!pages.TryRead(start,new Span<byte>((void*)buffer,len))){if(Interlocked.Increment(ref lockedReads)==1)Console.Error.WriteLine($"ELRATEC LOCKED | offset={offset} B={len} | access denied");return unchecked((int)0xC0000022);}} catch(System.Security.Cryptography.CryptographicException){Interlocked.Increment(ref rejects);return unchecked((int)0xC000003E);}
        // An asset matches when the half-open ranges overlap; only the first read overall and the
        // first read of any asset are logged.
        count=(uint)len;long n=Interlocked.Increment(ref reads);var asset=Array.Find(ranges,r=>start<r.Start+r.Size&&start+len>r.Start);bool assetRead=asset!=null&&Interlocked.Increment(ref assetReads)==1;
        if(n==1||assetRead)Console.Error.WriteLine($"ELRATEC READ | {asset?.Name??"archiv"} | offset={offset} B={len} open_pid={handle}");
        return STATUS_SUCCESS;
    }
}

internal static class Program
{
    private static int Main(string[] args)
    {
        try{
        if(args!=null&&args.Length==1&&args[0]=="--reader-profile"){Console.WriteLine(ReaderGate.Profile);return 0;}
        if(args is [ "--check-reader", string pidText ] && int.TryParse(pidText,out int pid) && pid>0){bool allowed=new ReaderGate().Allows(pid);Console.WriteLine($"{ReaderGate.Profile} | pid={pid} | {(allowed?"POVOLENO":"ZAMITNUTO")}");return allowed?0:1;}
        Console.Error.WriteLine("ELRATEC | reader profile "+ReaderGate.Profile);
        // A seventh argument gives the key-service port and is removed, so exactly six arguments
        // must remain: mount point, package, ranges JSON, public index, plaintext size and package
        // hash.
        int? port=null;if(args!.Length==7){port=int.Parse(args[6]);args=args[..6];}port??=8795;if(args.Length!=6||port<1||port>65535)throw new ArgumentException("Chybi online sestava.");var ranges=JsonSerializer.Deserialize<AssetRange[]>(File.ReadAllText(args[2]))!;
        if(ranges==null||ranges.Length==0||ranges.Length>32000)throw new InvalidDataException("Chybi rozsahy resource.");byte[]? publicIndex=null;
        // The public index must be exactly 1 MiB and no asset may start inside it, since reads
        // from it are served without the key.
        if(args.Length>=4){if(new System.IO.FileInfo(args[3]).Length!=1048576||ranges.Any(r=>r.Start<1048576))throw new InvalidDataException("Verejny index zasahuje do modelu nebo ma jinou delku.");publicIndex=File.ReadAllBytes(args[3]);if(publicIndex.Length!=1048576)throw new InvalidDataException("Delka indexu.");}

        using var pages=args.Length==6?new EncryptedPages(args[1],publicIndex!,int.Parse(args[4]),args[5],port):new EncryptedPages(args[1],publicIndex!);
        var first=Console.ReadLine(); if(first is null)throw new EndOfStreamException();
        // Ranges are checked only after the package is built because Size comes from it; each must
        // lie wholly within the plaintext.
        if(first!="locked")pages.InstallKey(first);if(ranges.Any(r=>r.Start<0||r.Size<=0||(long)r.Start+r.Size>pages.Size))throw new InvalidDataException("Nespravne rozsahy modelu.");
        var fs=new VehicleFs(pages,ranges);using var host=new FileSystemHost(fs);int st=host.Mount(args[0],null,true);if(st<0)throw new IOException($"WinFsp Mount 0x{st:X8}");
        try
        {
            Console.WriteLine("READY");
            // Commands run until "stop" or end of input; every exit from the loop unmounts the
            // drive. A refused unlock answers ERROR and keeps the loop, so the unlock can be retried.
            for(string? line;(line=Console.ReadLine())is not null&&line!="stop";)
            {
                // The unlock payload is everything after the first seven characters, passed as-is
                // to InstallKey.
                if(line.StartsWith("unlock ",StringComparison.Ordinal)){try{pages.InstallKey(line[7..]);Console.WriteLine("UNLOCKED");}catch(Exception ex){Console.Error.WriteLine("ELRATEC | "+ex.GetBaseException().Message);Console.WriteLine("ERROR");}}
                else if(line=="lock"){pages.LockRelease();Console.WriteLine("LOCKED");}
                else Console.WriteLine(line=="status"?fs.Counts:"UNKNOWN");
            }
        }finally{host.Unmount();}
        return 0;
        }catch(Exception ex){Console.Error.WriteLine("ELRATEC | "+ex.GetBaseException().Message);return 1;}
    }
}
