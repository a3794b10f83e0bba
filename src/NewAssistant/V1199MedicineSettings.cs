/*
 * Stores the key, health threshold and item for self-treatment; HasSelection requires all three to
 * be in range, and ShouldHeal compares hp × 100 with maxHp × HealthPercent, e.g. 40 of 100 at 45
 * gives 4000 < 4500.
 */
using System.Text.Json.Serialization;

namespace NewAssistant;

/// <summary>Parameters of the 1199 manual self treatment.</summary>
public sealed record V1199MedicineSettings(
    int Key = 1,
    int HealthPercent = 45,
    int ItemId = 0,
    string ItemName = "")
{
    internal bool HasSelection => Key is >= 1 and <= 9 && HealthPercent is >= 1 and <= 100 && ItemId > 0;

    internal bool ShouldHeal(long hp, long maxHp) =>
        hp > 0 && maxHp > 0 && hp < maxHp && hp * 100 < maxHp * HealthPercent;
}
