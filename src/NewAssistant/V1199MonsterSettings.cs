/*
 * Stores target filtering, attack and patrol settings; Normalize clamps, cleans and deduplicates
 * them, and CenterFor hands out the saved centre only on the map it was saved for.
 */
using System.Text.Json.Serialization;

namespace NewAssistant;

/// <summary>Target selection and attack settings.</summary>
public sealed class V1199MonsterSettings {
    public FilterMode Mode { get; set; }
    public Vec? Center { get; set; }
    public int CenterMapId { get; set; }

    /// <summary>
    /// Returns null when the map differs or the centre is missing or invalid, so a centre saved on
    /// one map is never used on another.
    /// </summary>
    internal Vec? CenterFor(int mapId) => CenterMapId == mapId && Center?.Valid == true ? Center : null;

    /// <summary>Clamp and clean up the settings.</summary>
    internal void Normalize() {
        // NaN or infinity resets to 60; otherwise e.g. 8000 clamps to 5000 and 0 to 1.
        Radius = double.IsFinite(Radius) ? Math.Clamp(Radius, 1, 5000) : 60;
        IntervalMs = Math.Clamp(IntervalMs, 300, 10000);
        if (!Enum.IsDefined(Mode)) Mode = FilterMode.All;
        // Null lists become empty; names are trimmed after the blank filter and then deduplicated
        // case-sensitively.
        Names = (Names ?? []).Where(name => !string.IsNullOrWhiteSpace(name)).Select(name => name.Trim()).Distinct(StringComparer.Ordinal).ToList();
        SkillIds = (SkillIds ?? []).Where(id => id > 0).Distinct().ToList();
        // Both fields are cleared together, so a centre never remains without a map id.
        if (CenterMapId <= 0 || Center?.Valid != true) {
            Center = null;
            CenterMapId = 0;
        }
    }

    public bool NormalAttack { get; set; } = true;
    public List<string> Names { get; set; } = [];
    public List<int> SkillIds { get; set; } = [];
    public bool Patrol { get; set; } = true;
    public int IntervalMs { get; set; } = 1000;
    public double Radius { get; set; } = 60;
}
