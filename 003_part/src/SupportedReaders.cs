/*
 * Loads the embedded "wpap.readers" JSON once into a static field and reports which game builds it
 * lists. Process names are "FiveM", "FiveM_GTAProcess" and one per build. Paths maps the launcher
 * executable and each build's subprocess executable under the given folder to their string arrays,
 * with keys compared case-insensitively.
 */
using System.Reflection;
using System.Text.Json;

static class SupportedReaders
{
    static Profiles Load()
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("wpap.readers");
        return JsonSerializer.Deserialize<Profiles>(stream!) ?? throw new InvalidDataException("Chybí profil FiveM.");
    }

    public static bool Supports(int build) => ProfilesForRelease.builds.ContainsKey(build);

    public static IEnumerable<string> ProcessNames() =>
        ProfilesForRelease.builds.Keys
            .Select(build => $"FiveM_b{build}_GTAProcess")
            .Prepend("FiveM_GTAProcess")
            .Prepend("FiveM");

    public static Dictionary<string, string[]> Paths(string fiveM)
    {
        var paths = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            [Path.Combine(fiveM, "FiveM.exe")] = ProfilesForRelease.launcher
        };
        foreach (var (build, profile) in ProfilesForRelease.builds)
            paths.Add(Path.Combine(fiveM, "FiveM.app", "data", "cache", "subprocess", $"FiveM_b{build}_GTAProcess.exe"), profile);
        return paths;
    }

    /// <summary>
    /// Initialized when the class is first used; a missing resource or null JSON makes that first
    /// use throw TypeInitializationException.
    /// </summary>
    static readonly Profiles ProfilesForRelease = Load();

    sealed record Profiles(string[] launcher, Dictionary<int, string[]> builds);
}
