using System.Net.Http.Headers;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text.Json.Serialization;

/// <summary>
/// NeedsRestart relies on the value equality of this record.
/// </summary>
internal record Release(string product, string cipher, string index, int size);
