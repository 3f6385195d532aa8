/*
 * Keeps a fixed list of four games, each with an id, two display names and a process name, and
 * looks them up by id.
 */
namespace JalriTix.Core.Games;

/// <summary>The four games the app can detect itself playing.</summary>
public sealed record GameInfo(string Id, string Name, string ShortName, string ProcessName);

public static class GameCatalog
{
    public const string Wrc = "wrc", Acr = "acr", Rbr = "rbr", Dr2 = "dr2";

    public static readonly IReadOnlyList<GameInfo> All = new[]
    {
        new GameInfo(Wrc, "EA SPORTS WRC", "EA WRC", "WRC"),
        new GameInfo(Acr, "Assetto Corsa Rally", "AC Rally", "acr"),
        new GameInfo(Rbr, "Richard Burns Rally", "RBR", "RichardBurnsRally_SSE"),
        new GameInfo(Dr2, "DiRT Rally 2.0", "DR 2.0", "dirtrally2")
    };

    public static GameInfo? Find(string id) => All.FirstOrDefault(g => g.Id == id);
    /// <summary>
    /// An id missing from the list is returned unchanged, and a null or empty id gives "Unknown
    /// game".
    /// </summary>
    public static string NameOf(string id) => Find(id)?.Name ?? (string.IsNullOrEmpty(id) ? "Unknown game" : id);
}
