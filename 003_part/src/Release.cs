/// <summary>
/// Prepare requires 64-hex cipher and index values and a size above 1 MiB.
/// </summary>
internal record Release(string product, string cipher, string index, int size);
