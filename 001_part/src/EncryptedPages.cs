/*
 * Serves a plaintext volume that is stored as AES-GCM encrypted 64 KiB pages, either decrypted
 * from a package held in memory or fetched through an online key service. EncryptedPages checks
 * the package header and length, takes the key through InstallKey, and answers TryRead calls,
 * copying the public index directly and sending other offsets to page decryption or to
 * OnlineRanges. A lock object serialises key changes and decryption because the shared scratch
 * buffer and disk stream are reused across calls. OnlineRanges keeps the bearer token and session
 * cipher, and its Deactivate and Dispose end the session.
 */
using System.Buffers.Binary;
using System.Net.Http.Headers;
using System.Security.Cryptography;

internal sealed class EncryptedPages : IDisposable
{
    /// <summary>
    /// Layout: a 32-byte header, then one record per page made of a 16-byte tag followed by up to
    /// 65536 ciphertext bytes; only the last page may be shorter.
    /// </summary>
    private const int Page=65536; private const int Header=32; private const int Tag=16;
    private readonly string path;
    /// <summary>
    /// SHA-256 of the whole package file, given as hex in deferred mode; a package whose file hash
    /// differs is refused when the key arrives.
    /// </summary>
    private readonly byte[]? expectedHash;
    private readonly byte[]? publicIndex;
    private byte[] package=[];
    private AesGcm? aes;
    private readonly OnlineRanges? online;
    private FileStream? disk;
    public int Size {get;}
    private readonly byte[] scratch=new byte[Page];
    private readonly object gate=new();
    /// <summary>
    /// With deferredSize the constructor reads no file and only checks the description, so the
    /// package may still be arriving; otherwise the package is loaded and checked at once.
    /// </summary>
    public EncryptedPages(string path, byte[]? publicIndex, int? deferredSize = null, string? cipherHash = null, int? rangePort = null)
    {
        this.path=path; this.publicIndex=publicIndex;
        if(deferredSize.HasValue){
            Size=deferredSize.Value; expectedHash=Convert.FromHexString(cipherHash!);
            // Size must be larger than the public index, so at least one byte is encrypted, and
            // the hash must decode to exactly 32 bytes.
            if(publicIndex==null || Size<=publicIndex.Length || expectedHash.Length!=Header) throw new InvalidDataException("Popis odlozeneho balicku.");
            if(rangePort.HasValue) online=new OnlineRanges(rangePort.Value,expectedHash);
            return;
        }
        package=ReadPackage(out int size); Size=size;
    }
    private byte[] ReadPackage(out int plainSize)
    {
        using var source=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read);
        // The cap keeps the whole file within an int-sized array before it is read in a single
        // call.
        if(source.Length<Header || source.Length>135000000) throw new InvalidDataException("Velikost balicku.");
        byte[] file=new byte[(int)source.Length]; source.ReadExactly(file);
        if(!file.AsSpan(0,8).SequenceEqual("WPCACHE2"u8)) throw new InvalidDataException("Format balicku.");
        long plainLength=BinaryPrimitives.ReadInt64LittleEndian(file.AsSpan(8));
        // Worked example: plainLength 100000 needs (100000+65535)/65536 = 2 pages, so the file
        // must be exactly 32 + 100000 + 2*16 = 100064 bytes.
        if(plainLength<=0 || plainLength>134217728 || Header+plainLength+((plainLength+Page-1)/Page)*Tag!=file.Length) throw new InvalidDataException("Delka vozidla.");
        plainSize=(int)plainLength;
        return file;
    }
    /// <summary>
    /// Offline keys are 32 bytes; online material is 64 bytes, split by OnlineRanges.Activate into
    /// a bearer token and a session key. The decoded bytes are zeroed whatever the outcome.
    /// </summary>
    public void InstallKey(string encoded)
    {
        byte[] key=Convert.FromBase64String(encoded);
        try{ if(key.Length!=(online==null?Header:64)) throw new InvalidDataException("Neplatna delka opravneni.");
            lock(gate) {
                if(online!=null){
                    // The disk stream is opened and hashed once only; later unlocks keep it and
                    // only replace the online session.
                    if(disk==null){
                        var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read);
                        try{
                            if(stream.Length!=Header+Size+((Size+Page-1)/Page)*Tag || !CryptographicOperations.FixedTimeEquals(SHA256.HashData(stream),expectedHash)) throw new InvalidDataException("Otisk doruceneho balicku.");
                            // In online mode only the 32-byte header is kept in memory; page
                            // records are read from the open stream.
                            stream.Position=0; package=new byte[Header]; stream.ReadExactly(package);
                            if(!package.AsSpan(0,8).SequenceEqual("WPCACHE2"u8) || BinaryPrimitives.ReadInt64LittleEndian(package.AsSpan(8))!=Size) throw new InvalidDataException("Neplatna hlavicka.");
                        }catch{stream.Dispose();throw;}
                        disk=stream;
                    }
                    online.Activate(key);
                } else {
                    if(aes!=null || online?.Active==true) throw new InvalidOperationException("Opravneni uz bylo predano.");
                    if(expectedHash!=null){byte[] complete=ReadPackage(out int plain);
                        if(plain!=Size || !CryptographicOperations.FixedTimeEquals(SHA256.HashData(complete),expectedHash)) throw new InvalidDataException("Otisk doruceneho balicku.");
                        if(online!=null){online.Activate(key);package=complete;return;}
                        else {using var verifier=new AesGcm(key,Tag);Span<byte> nonce=stackalloc byte[12];Span<byte> aad=stackalloc byte[Header+8];nonce.Clear();aad.Clear();complete.AsSpan(Tag,8).CopyTo(nonce);complete.AsSpan(0,Header).CopyTo(aad);try{verifier.Decrypt(nonce,complete.AsSpan(Header+Tag,Page),complete.AsSpan(Header,Tag),scratch,aad);}finally{CryptographicOperations.ZeroMemory(scratch);}package=complete;}
                    }
                    aes=new AesGcm(key,Tag);
                }
            }
        }finally{CryptographicOperations.ZeroMemory(key);}
    }
    public void LockRelease(){lock(gate)online!.Deactivate();}
    public bool TryRead(int offset,Span<byte> target)
    {
        // A read may end exactly at Size; any part past the end is rejected instead of shortened.
        if(offset<0 || offset>Size || target.Length>Size-offset) throw new ArgumentOutOfRangeException();
        // Reads that lie wholly inside the public index need no key and take no lock; a read that
        // crosses its end goes to decryption in full.
        if(publicIndex!=null && offset+(long)target.Length<=publicIndex.Length){publicIndex.AsSpan(offset,target.Length).CopyTo(target);return true;}
        lock(gate){
            if(online!=null)return online.TryRead(package,offset,target,disk);
            if(aes==null)return false;
            // Each CopyPage call stops at a page end, so a read covering three pages decrypts
            // three records. A failed tag check wipes the target so no partial plaintext stays
            // there.
            try{ int copied=0; while(copied<target.Length) copied+=CopyPage(aes,package,offset+copied,target[copied..],scratch); return true;
            }catch{CryptographicOperations.ZeroMemory(target);throw;}finally{CryptographicOperations.ZeroMemory(scratch);}
        }
    }
    internal static int CopyPage(AesGcm cipher,byte[] package,int offset,Span<byte> target,Span<byte> scratch)
    {
        // Worked example: offset 70000 is page 1, whose record starts at 32 + 1*65552 = 65584.
        int pageNumber=offset/Page; int position=Header+pageNumber*(Page+Tag);
        return CopyRecord(cipher,package.AsSpan(0,Header),package.AsSpan(position),offset,target,scratch);
    }
    internal static int CopyRecord(AesGcm cipher,ReadOnlySpan<byte> header,ReadOnlySpan<byte> record,int offset,Span<byte> target,Span<byte> scratch)
    {
        // length is the page's ciphertext size; for the 100000-byte example, page 1 has 34480 - 16
        // = 34464 bytes.
        int pageNumber=offset/Page; int pageOffset=offset%Page; int length=Math.Min(Page,record.Length-Tag);
        Span<byte> nonce=stackalloc byte[12]; Span<byte> aad=stackalloc byte[Header+8];
        // The nonce is 8 header bytes from offset 16 plus the little-endian page number, so each
        // page gets its own nonce; writing the page number into the AAD as well binds a record to
        // its position, so swapped records fail authentication.
        header.Slice(Tag,8).CopyTo(nonce); header.CopyTo(aad);
        BinaryPrimitives.WriteInt32LittleEndian(nonce[8..],pageNumber); BinaryPrimitives.WriteInt32LittleEndian(aad[Header..],pageNumber);
        cipher.Decrypt(nonce,record.Slice(Tag,length),record[..Tag],scratch[..length],aad);
        // The copy runs from pageOffset to the page end or until target is full, whichever comes
        // first.
        int count=Math.Min(target.Length,length-pageOffset);
        scratch.Slice(pageOffset,count).CopyTo(target); return count;
    }
    public void Dispose() { online?.Dispose();disk?.Dispose(); aes?.Dispose(); }
}

internal sealed partial class OnlineRanges : IDisposable{
    /// <summary>
    /// Reads are split into chunks of at most MaxRange bytes; the response buffer limit allows one
    /// such chunk plus a key envelope.
    /// </summary>
    private const int Page=65536,Record=65552,MaxRange=1048576;private const string Endpoint="page-keys";private readonly HttpClient http;private readonly byte[] digest;private AesGcm? session;private readonly byte[] scratch=new byte[Page];private bool reportedFailure;private int reads;private long bytes,keyEnvelopeBytes;
    public bool Active=>session!=null;
    /// <summary>
    /// The default service is on the loopback address at the given port, under a path named by the
    /// lowercase hex package hash.
    /// </summary>
    public OnlineRanges(int port,byte[] digest){this.digest=digest;Uri baseAddress=new($"http://127.0.0.1:{port}/");
        baseAddress=new Uri(baseAddress,"r/"+Convert.ToHexString(digest).ToLowerInvariant()+"/");
        string? endpoint=Environment.GetEnvironmentVariable("ELRATEC_KEY_SERVICE");
        if(!string.IsNullOrEmpty(endpoint)){
            string project="/r/"+Convert.ToHexString(digest).ToLowerInvariant()+"/";
            // An override must be an absolute HTTPS address with no user info, query or fragment,
            // whose path is either the root or this package's own path.
            if(!Uri.TryCreate(endpoint,UriKind.Absolute,out Uri? external) || external.Scheme!=Uri.UriSchemeHttps || external.UserInfo.Length!=0 || (external.AbsolutePath!="/" && external.AbsolutePath!=project) || external.Query.Length!=0 || external.Fragment.Length!=0)throw new ArgumentException("ELRATEC_KEY_SERVICE vyzaduje HTTPS origin sluzby WP.");
            baseAddress=external;}
        http=new HttpClient(new HttpClientHandler{AllowAutoRedirect=false,UseCookies=false,UseProxy=false}){BaseAddress=baseAddress,Timeout=TimeSpan.FromSeconds(5),MaxResponseContentBufferSize=MaxRange+KeyEnvelope};}
    /// <summary>
    /// The first 32 bytes become the bearer token as lowercase hex and the remaining bytes become
    /// the session AES-GCM key; calling again replaces the old session.
    /// </summary>
    public void Activate(ReadOnlySpan<byte> material){session?.Dispose();http.DefaultRequestHeaders.Authorization=new AuthenticationHeaderValue("Bearer",Convert.ToHexString(material[..32]).ToLowerInvariant());session=new AesGcm(material[32..],16);}
    /// <summary>
    /// Network, I/O and timeout failures wipe the target, are reported only once, and return false,
    /// so the caller sees a locked read rather than an exception.
    /// </summary>
    public bool TryRead(byte[] package,int offset,Span<byte> target,FileStream? disk=null){if(!Active)return false;try{int done=0;while(done<target.Length){int count=Math.Min(MaxRange,target.Length-done);ReadRange(package,offset+done,target.Slice(done,count),disk);done+=count;}return true;}
        catch(Exception ex) when(ex is HttpRequestException or IOException or OperationCanceledException){CryptographicOperations.ZeroMemory(target);if(!reportedFailure)Console.Error.WriteLine("ELRATEC ONLINE | rozsah zamitnut nebo sluzba nedostupna");reportedFailure=true;return false;}
        catch{CryptographicOperations.ZeroMemory(target);throw;}
    }
    /// <summary>
    /// Asks the service to close the session but ignores network failures; the local cipher and
    /// token are always dropped.
    /// </summary>
    public void Deactivate(){try{if(Active){using HttpRequestMessage request=new(HttpMethod.Post,"close");using var response=http.Send(request);}}catch(Exception ex) when(ex is HttpRequestException or IOException or OperationCanceledException){}
        finally{session?.Dispose();session=null;http.DefaultRequestHeaders.Authorization=null;}}
    public void Dispose(){try{Deactivate();}finally{Console.Error.WriteLine($"ELRATEC CACHE | rozsahy={reads} | lokalne precteno={bytes} B | obalky klicu={keyEnvelopeBytes} B");http.Dispose();}}
}
