/// <summary>
/// Plain records carrying catalog, pairing, grant and server-list data; Catalog's tag and joinCode
/// default to null.
/// </summary>
record Catalog(
    int protocol,
    string minClient,
    int gameBuild,
    Release[] releases,
    string? tag = null,
    string? joinCode = null);

record Pair(string code, string token);

record PairStatus(bool paired);

record Grant(string wrapped, long expires);

record PlayerNetwork(int protocol, PlayerServer[] servers);

record PlayerServer(string origin, string tag);
