/*
 * Saves and restores the per-role parts of an AssistantConfig as JSON files, one file per role
 * identity. Capture gathers the role sections of a config into a RoleSettings run through
 * AppFiles.Clone. ApplyTo writes a clone back, filling nulls with defaults before calling
 * Normalize. RoleSettingsStore wraps settings in a StoredRoleSettings envelope on Save, and Load
 * rejects files whose identity fields differ from the requested one.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NewAssistant;

sealed class RoleSettings
{
    public List<Rule> Protection { get; set; } = new();
    public List<Rule> States { get; set; } = new();
    public FightSettings Fight { get; set; } = new();
    public PickupSettings Pickup { get; set; } = new();
    public MaintenanceSettings Maintenance { get; set; } = new();
    public FightHotkeySettings FightHotkey { get; set; } = new();
    /// <summary>
    /// Same defaults as the null fallback in ApplyTo; keep both in step.
    /// </summary>
    public V1199MedicineSettings V1199Medicine { get; set; } = new(1, 45, 0, "");
    public V1199MonsterSettings V1199Monsters { get; set; } = new();
    public PickupSettings V1199Pickup { get; set; } = new();

    internal static RoleSettings Capture(AssistantConfig c) => AppFiles.Clone(new RoleSettings
    {
        Protection = c.Protection, States = c.States, Fight = c.Fight, Pickup = c.Pickup,
        Maintenance = c.Maintenance, FightHotkey = c.FightHotkey, V1199Medicine = c.V1199Medicine,
        V1199Monsters = c.V1199Monsters, V1199Pickup = c.V1199Pickup
    });

    internal void ApplyTo(AssistantConfig c)
    {
        // Assigns the clone's objects to the config rather than this instance's own lists.
        var incoming = AppFiles.Clone(this);
        c.Protection = incoming.Protection ?? new();
        c.States = incoming.States ?? new();
        // The nested Skills and Actions are filled in too, so a file with null there still leaves
        // Fight.Skills.Actions non-null before Normalize runs.
        c.Fight = incoming.Fight ?? new(); c.Fight.Skills ??= new(); c.Fight.Skills.Actions ??= new();
        c.Pickup = incoming.Pickup ?? new(); c.Maintenance = incoming.Maintenance ?? new();
        c.FightHotkey = incoming.FightHotkey ?? new();
        c.V1199Medicine = incoming.V1199Medicine ?? new(1, 45, 0, "");
        c.V1199Monsters = incoming.V1199Monsters ?? new();
        c.V1199Pickup = incoming.V1199Pickup ?? new();
        c.Normalize();
    }
}

sealed class StoredRoleSettings
{
    public int Schema { get; set; } = 1;
    public int RoleId { get; set; }
    public string ClientRoot { get; set; } = "";
    public string RoleName { get; set; } = "";
    public DateTimeOffset SavedAt { get; set; }
    public RoleSettings Settings { get; set; } = new();
}

sealed class RoleSettingsStore(string folder)
{
    internal string Folder => folder;
    internal string FileName(RoleSettingsIdentity id) => Path.Combine(folder, id.Key + ".json");

    internal RoleSettings Load(RoleSettingsIdentity id, out bool found)
    {
        // A missing file is not an error: callers get fresh defaults and found set to false.
        var path = FileName(id); found = File.Exists(path);
        if (!found) return new();
        var stored = JsonSerializer.Deserialize<StoredRoleSettings>(File.ReadAllText(path), AppFiles.Json);
        // The file name comes from id.Key, but the stored RoleId and ClientRoot must also match,
        // so a file renamed to another role's key throws instead of being applied. RoleName and
        // SavedAt are not checked.
        if (stored == null || stored.Schema != 1 || stored.RoleId != id.RoleId || stored.ClientRoot != id.ClientRoot || stored.Settings == null)
            throw new InvalidDataException("角色设置身份不符，已阻止套用其他角色设置");
        return stored.Settings;
    }

    internal void Save(RoleSettingsIdentity id, RoleSettings settings, string roleName)
        => AppFiles.Save(FileName(id), new StoredRoleSettings
        {
            RoleId = id.RoleId, ClientRoot = id.ClientRoot, RoleName = roleName ?? "", SavedAt = DateTimeOffset.Now, Settings = settings
        });

    internal void PreserveUnassigned(AssistantConfig config)
    {
        Directory.CreateDirectory(folder);
        // One file per instance number; once it exists, later calls leave it unchanged.
        var path = Path.Combine(folder, "previous-shared-profile-instance-" + AppFiles.InstanceNumber + ".json");
        if (File.Exists(path)) return;
        // CreateNew throws if another process created the file after the check; the filter
        // swallows only that case, so the first copy is kept and other IO errors still propagate.
        // A failed write deletes its partial file, so the filter does not match it.
        try { using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read); try { JsonSerializer.Serialize(stream, config, AppFiles.Json); stream.Flush(); } catch { stream.Dispose(); File.Delete(path); throw; } }
        catch (IOException) when (File.Exists(path)) { }
    }
}
