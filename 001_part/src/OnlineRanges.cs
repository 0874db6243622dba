using System.Security.Cryptography;

internal sealed partial class OnlineRanges{
    private const int Header=32,KeyEnvelope=12+16;
    /// <summary>
    /// Fetches the keys of pages first..last in one request and decrypts each page's record from
    /// disk. The envelope is AES-GCM under the session key, bound to the package hash. Keys and
    /// scratch are wiped on every path; failures propagate to TryRead.
    /// </summary>
    private void ReadRange(byte[] package,int offset,Span<byte> target,FileStream? disk){
        int first=offset/Page,count=(offset+target.Length-1)/Page-first+1;byte[] keys=new byte[32*count],record=new byte[Record];
        try{
            using HttpRequestMessage request=new(HttpMethod.Get,$"{Endpoint}?first={first}&count={count}");using var response=http.Send(request);response.EnsureSuccessStatusCode();
            using MemoryStream envelope=new();response.Content.ReadAsStream().CopyTo(envelope);keyEnvelopeBytes+=envelope.Length;
            if(envelope.Length!=KeyEnvelope+keys.Length)throw new InvalidDataException("Neplatna obalka klicu.");
            byte[] sealedKeys=envelope.GetBuffer();session!.Decrypt(sealedKeys.AsSpan(0,12),sealedKeys.AsSpan(12,keys.Length),sealedKeys.AsSpan(12+keys.Length,16),keys,digest);
            for(int done=0,p=first;done<target.Length;p++){
                long position=Header+(long)p*Record;int length=(int)Math.Min(Record,disk!.Length-position);
                RandomAccess.Read(disk.SafeFileHandle,record.AsSpan(0,length),position);bytes+=length;
                using AesGcm cipher=new(keys.AsSpan(32*(p-first),32),16);
                done+=EncryptedPages.CopyRecord(cipher,package,record.AsSpan(0,length),offset+done,target[done..],scratch);
            }
            reads++;
        }finally{CryptographicOperations.ZeroMemory(keys);CryptographicOperations.ZeroMemory(record);CryptographicOperations.ZeroMemory(scratch);}
    }
}
