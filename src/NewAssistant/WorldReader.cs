using DragonLauncher;

namespace NewAssistant;

internal static class WorldReader
{
    private const int NpcUnitManagerOffset = 0x600;
    private const ulong PlayerUnitManagerOffset = 0x40;
    private const ulong PlayerUnitManagerAddress = 23060480UL;
    private const ulong PlayerUnitAddress = 22592392UL;
    private const int NativeNpcSize = 0x16C;
    private const int NpcTemplateOffset = 0x164;
    private const int NpcSecondTemplateOffset = 0x168;
    private const int NativePlayerSize = 0x1400;
    private const int RoleIdOffset = 0x958;
    private const int HitPointsOffset = 0x96C;
    private const int MaxHitPointsOffset = 0x9C8;
    private const int PlayerNameSlotOffset = 0xD68;
    private const int HealthFlagsOffset = 0xE00;
    private const uint DeadFlag = 0x80;
    private const int ProfessionOffset = 0xD78;
    private const int FactionOffset = 0xCB0;
    private const int ServerIdOffset = 0xD40;
    private const string MissingPlayerName = "角色名待侦测";
    private const ulong PlayerNamePayloadAddressMinimum = 0x1000C;
    private const int PlayerNameHeaderSize = 12;
    private const int PlayerNameLengthOffset = 4;
    private const int PlayerNameCapacityOffset = 8;
    private const int MaximumPlayerNameLength = 64;
    private const int MaximumPlayerNameCapacity = 0x10000;
    private const ulong NativeUnitEntryCountMaximum = 20000;
    private const ulong UnitTableAddressMinimum = 0x10000;
    private const ulong BucketTableSpanMaximum = 196744;
    private const ulong UnitTraversalOverflowAllowance = 32;
    private const int NativeUnitEntryTraversalMaximum = 20032;
    private const int UnitNodeSize = 24;
    private const int UnitNodeValueOffset = 8;
    private const int UnitNodeIdOffset = 16;
    private const int UnitNodeLinkOffset = 0;
    private const int UnitSpaceHeaderSize = 48;

    internal static void Add(AssistantProcessMemory m, ulong world, ulong image, AssistantClientLayout layout, Snapshot s, string root, ClientAddressProfile profile)
    {
        AssistantMaintenanceCatalog maintenance = AssistantElementsCatalog.LoadMaintenance(root);
        ulong self = AssistantTaskRuntime.FindNestedPointer(m, world, NpcUnitManagerOffset, image + layout.NpcManagerVtableRva);
        if (self != 0)
        {
            foreach (var unit in Entries(m, self, out _))
            {
                int id = unit.Id; ulong a = unit.Address;
                if (!PvePolicy.NativeNpc(id)) continue;
                try
                {
                    byte[] d = m.ReadBytes(a, NativeNpcSize); int template = BitConverter.ToInt32(d, NpcTemplateOffset);
                    if (template != BitConverter.ToInt32(d, NpcSecondTemplateOffset) || !maintenance.NpcNames.TryGetValue(template, out string? name)) continue;
                    Vec p = Position(d); if (!p.Valid) continue;
                    Entity? e = s.Entities.FirstOrDefault(x => x.Id == id);
                    if (e != null) { e.Kind = "NPC"; e.Name = name; } else s.Entities.Add(new Entity { Id = id, TemplateId = template, Name = name, Kind = "NPC", Position = p });
                }
                catch (IOException) { }
            }
        }
        // Native PlayerList is the typed player set. Enumerate it directly.
        ulong playerManager = 0;
        try
        {
            // The complete structural validators below prove the unit identity and its collection membership.
            playerManager = m.ReadUInt64(world + PlayerUnitManagerOffset);
            if (m.ReadUInt64(playerManager) != image + profile.Map(PlayerUnitManagerAddress)) playerManager = 0;
        }
        catch { }
        if (playerManager == 0) return;
        bool nativeComplete; var players = Entries(m, playerManager, out nativeComplete);
        if (!nativeComplete) return;
        foreach (var player in players)
        {
            int id = player.Id; ulong address = player.Address;
            if (!PvePolicy.NativePlayer(id) || id == s.RoleId) continue;
            try
            {
                if (m.ReadUInt64(address) != image + profile.Map(PlayerUnitAddress)) { nativeComplete = false; continue; }
                byte[] d = m.ReadBytes(address, NativePlayerSize);
                // Re-read the distinctly named fields below, and verify them again after reading, so
                // label, health and match identity come from one unchanged native unit.
                if (BitConverter.ToInt32(d, RoleIdOffset) != id) { nativeComplete = false; continue; }
                Vec p = Position(d);
                if (!p.Valid) { nativeComplete = false; continue; }
                long hp = BitConverter.ToInt64(d, HitPointsOffset), max = BitConverter.ToInt64(d, MaxHitPointsOffset);
                s.Entities.Add(new Entity { Id = id, Name = ReadName(m, address + PlayerNameSlotOffset) ?? MissingPlayerName, Kind = "玩家", Position = p, Hp = hp, MaxHp = max, Dead = (BitConverter.ToUInt32(d, HealthFlagsOffset) & DeadFlag) != 0, Profession = BitConverter.ToInt32(d, ProfessionOffset), Faction = BitConverter.ToInt32(d, FactionOffset), ServerId = BitConverter.ToInt32(d, ServerIdOffset) });
                if (m.ReadUInt64(address) != image + profile.Map(PlayerUnitAddress) || m.ReadInt32(address + RoleIdOffset) != id || m.ReadInt32(address + FactionOffset) != BitConverter.ToInt32(d, FactionOffset) || m.ReadInt32(address + ServerIdOffset) != BitConverter.ToInt32(d, ServerIdOffset)) nativeComplete = false;
            }
            catch (IOException) { nativeComplete = false; }
        }
        if (nativeComplete) s.Known.Add("Players");
    }
    private static Vec Position(byte[] b) => new(BitConverter.ToSingle(b, 0x48), BitConverter.ToSingle(b, 0x4c), BitConverter.ToSingle(b, 0x50));
    internal static string? ReadName(AssistantProcessMemory m, ulong slot)
    {
        try
        {
            ulong name = m.ReadUInt64(slot);
            if (name < PlayerNamePayloadAddressMinimum) return null;
            byte[] header = m.ReadBytes(name - PlayerNameHeaderSize, PlayerNameHeaderSize);
            int length = BitConverter.ToInt32(header, PlayerNameLengthOffset);
            int capacity = BitConverter.ToInt32(header, PlayerNameCapacityOffset);
            if (length <= 0 || length > MaximumPlayerNameLength || capacity < length || capacity > MaximumPlayerNameCapacity) return null;
            byte[] bytes = m.ReadBytes(name, (length + 1) * 2);
            if (bytes[^1] != 0 || bytes[^2] != 0) return null;
            string text = new System.Text.UnicodeEncoding(false, false, true).GetString(bytes, 0, length * 2);
            if (text.Any(char.IsControl) || m.ReadUInt64(slot) != name || !m.ReadBytes(name - PlayerNameHeaderSize, PlayerNameHeaderSize).SequenceEqual(header)) return null;
            return text;
        }
        catch { return null; }
    }
    private static List<(int Id, ulong Address)> Entries(AssistantProcessMemory m, ulong manager, out bool complete)
    {
        complete = false;
        byte[] h = m.ReadBytes(manager, 0x300);
        for (int p = 0; p + UnitSpaceHeaderSize <= h.Length; p += 8)
        {
            ulong start = BitConverter.ToUInt64(h, p + 8), table = BitConverter.ToUInt64(h, p + 0x10), end = BitConverter.ToUInt64(h, p + 0x18), buckets = BitConverter.ToUInt64(h, p + 0x20), over = BitConverter.ToUInt64(h, p + 0x28);
            // Rehashing keeps a larger bucket array with zero size indefinitely; validate capacity and
            // occupancy rather than assuming the two counters are equal.
            if (start > NativeUnitEntryCountMaximum || table < UnitTableAddressMinimum || end < table || end - table > BucketTableSpanMaximum || (end - table) % 8 != 0 || buckets != (end - table) / 8 || over < buckets || !AssistantTaskRuntime.IsBucketSize(checked((int)buckets))) continue;
            byte[] d = m.ReadBytes(table, checked((int)buckets * 8));
            var seen = new HashSet<ulong>();
            var result = new List<(int, ulong)>();
            bool ok = true;
            // Walk each bucket chain exactly once, preserving every listed unit for reporting while deliberately
            // using only its identifier and entity address. The count and terminal checks prove a complete traversal.
            for (int q = 0; q < d.Length && ok; q += 8)
            {
                ulong x = BitConverter.ToUInt64(d, q);
                while (x != 0)
                {
                    if (!seen.Add(x) || seen.Count > (int)Math.Min(start + UnitTraversalOverflowAllowance, NativeUnitEntryTraversalMaximum)) { ok = false; break; }
                    byte[] node = m.ReadBytes(x, UnitNodeSize); ulong value = BitConverter.ToUInt64(node, UnitNodeValueOffset); int id = BitConverter.ToInt32(node, UnitNodeIdOffset); if (value != 0) result.Add((id, value)); else ok = false; x = BitConverter.ToUInt64(node, UnitNodeLinkOffset);
                }
            }
            // The final table and header comparisons prove no other insertion/rehash occurred while scanning.
            if (ok && (ulong)seen.Count == start && m.ReadBytes(table, d.Length).SequenceEqual(d) && m.ReadBytes(manager + (ulong)p, UnitSpaceHeaderSize).SequenceEqual(h.Skip(p).Take(UnitSpaceHeaderSize))) { complete = true; return result; }
        }
        return [];
    }
}
