/*
 * Loads build profiles once from an embedded JSON resource on first use, and every member reads
 * that one record. It answers whether a build is known, lists the process names to look for, and
 * maps each executable path under a FiveM folder to its string array.
 */
using System.Reflection;
using System.Text.Json;

internal static class SupportedReaders
{
    private static readonly Profiles ProfilesForRelease = Load();

    private static Profiles Load()
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("wpap.readers");
        return JsonSerializer.Deserialize<Profiles>(stream) ?? throw new InvalidDataException("Chybí profil FiveM.");
    }

    public static bool Supports(int build) => ProfilesForRelease.builds.ContainsKey(build);

    /// <summary>
    /// Prepend puts later calls first, so the order is "FiveM", "FiveM_GTAProcess", then one name
    /// per build, such as "FiveM_b2802_GTAProcess" for build 2802.
    /// </summary>
    public static IEnumerable<string> ProcessNames() =>
        ProfilesForRelease.builds.Keys
            .Select(build => $"FiveM_b{build}_GTAProcess")
            .Prepend("FiveM_GTAProcess")
            .Prepend("FiveM");

    // Resolve the launcher and release data maps for one matched FiveM layout.
    public static Dictionary<string, string[]> Paths(string fiveM)
    {
        // Keys ignore case, so a lookup still matches when path casing differs.
        var paths = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            [Path.Combine(fiveM, "FiveM.exe")] = ProfilesForRelease.launcher,
        };
        foreach (var (build, profile) in ProfilesForRelease.builds)
            paths.Add(Path.Combine(fiveM, "FiveM.app", "data", "cache", "subprocess", $"FiveM_b{build}_GTAProcess.exe"), profile);
        return paths;
    }

    private sealed record Profiles(string[] launcher, Dictionary<int, string[]> builds);
}
