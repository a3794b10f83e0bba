/*
 * Reads the bound game client's live pocket inventory and equipped-item state directly from its
 * memory and turns them into snapshot objects. Each of the three load methods follows the same
 * pointer chain: the module's runtime base plus a layout RVA gives a global object, then the
 * game-run and host-player offsets lead to the player object, which is scanned for an inventory
 * whose first word equals the inventory vtable address. From that inventory the slot-array pointer
 * at +24 and the capacity at +32 are read, and each non-null slot pointer is dereferenced for item
 * id, count and, for equipment, refine, socket, durability and engraved-property data. Each call
 * opens and disposes its own read-only memory handle, so nothing is cached between calls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace DragonLauncher;

internal static class AssistantLiveInventory
{
    private const uint ProcessVmRead = 0x0010;
    private const uint ProcessQueryInformation = 0x0400;

    /// <summary>
    /// Builds the full pocket snapshot. Unlike the other two loaders, it checks the process state
    /// and main module itself and resolves the layout from the executable path instead of calling
    /// AssistantTaskRuntime.Resolve.
    /// </summary>
    internal static AssistantInventorySnapshot Load(AssistantGameBinding binding)
    {
        if (binding == null || binding.Process == null)
        {
            throw new InvalidOperationException("角色程序尚未綁定。");
        }
        // HasExited itself can throw for a process this code cannot query. The first catch
        // rethrows the "exited" error unchanged, and every other failure is mapped to one status
        // error.
        try { if (binding.Process.HasExited) throw new InvalidOperationException("遊戲程序已結束。"); }
        catch (InvalidOperationException) { throw; }
        catch { throw new InvalidOperationException("無法確認遊戲程序狀態。"); }
        ProcessModule module;
        // Reading MainModule can throw, for example when access is denied, and every such failure
        // becomes a single InvalidOperationException.
        try { module = binding.Process.MainModule; }
        catch { throw new InvalidOperationException("無法取得遊戲主程式資訊。"); }
        if (module == null)
        {
            throw new InvalidOperationException("找不到遊戲主程式模組。");
        }
        AssistantClientLayout layout = AssistantClientLayoutResolver.Load(module.FileName);
        Dictionary<int, AssistantCatalogEntry> catalog = AssistantElementsCatalog.Load(binding.GameRoot);
        // This is the runtime load address of the module, not the preferred base from the PE
        // header, because the layout values are RVAs that must be added to where the module really
        // sits.
        ulong imageBase = (ulong)module.BaseAddress.ToInt64();
        using (AssistantProcessMemory memory = new AssistantProcessMemory(binding.ProcessId))
        {
            // Each hop reads one 64-bit pointer. CheckedAdd stops with a labelled error as soon as
            // a link in the chain is still zero, before any offset is added to it.
            ulong runnerObject = memory.ReadUInt64(imageBase + layout.GlobalPointerRva);
            ulong runner = memory.ReadUInt64(CheckedAdd(runnerObject, layout.GameRunOffset, "遊戲狀態"));
            ulong hostPlayer = memory.ReadUInt64(CheckedAdd(runner, layout.HostPlayerOffset, "角色狀態"));
            // A zero host-player pointer means no character is in the world yet, and it is
            // reported as that rather than as a memory read failure.
            if (hostPlayer == 0ul)
            {
                throw new InvalidOperationException("角色尚未進入遊戲世界。");
            }
            ulong pocket = FindPocketInventory(memory, hostPlayer, imageBase + layout.InventoryVtableRva);
            return ReadSnapshot(memory, pocket, catalog);
        }
    }


    /// <summary>
    /// Reads only equipment slots 20 and 21, returning their item ids as the health and mana charm
    /// ids.
    /// </summary>
    internal static AssistantEquippedCharmSnapshot LoadEquippedCharms(AssistantGameBinding binding)
    {
        if (binding == null || binding.Process == null)
        {
            throw new InvalidOperationException("角色程序尚未綁定。");
        }
        // The layout and image base come from Resolve. This path does no HasExited or MainModule
        // check of its own.
        AssistantTaskRuntime.Resolve(binding, out _, out AssistantClientLayout layout, out ulong imageBase);
        using (AssistantProcessMemory memory = new AssistantProcessMemory(binding.ProcessId))
        {
            ulong runnerObject = memory.ReadUInt64(imageBase + layout.GlobalPointerRva);
            ulong runner = memory.ReadUInt64(CheckedAdd(runnerObject, layout.GameRunOffset, "遊戲狀態"));
            ulong hostPlayer = memory.ReadUInt64(CheckedAdd(runner, layout.HostPlayerOffset, "角色狀態"));
            if (hostPlayer == 0ul) throw new InvalidOperationException("角色尚未進入遊戲世界。");
            ulong equipment = FindEquipmentInventory(memory, hostPlayer, imageBase + layout.InventoryVtableRva);
            ulong slots = memory.ReadUInt64(equipment + 24ul);
            int capacity = memory.ReadInt32(equipment + 32ul);
            // Indices 20 and 21 require a capacity of at least 22. FindEquipmentInventory already
            // required 39, so this check covers a capacity that changed between the two reads.
            if (slots == 0ul || capacity <= 21) throw new InvalidDataException("角色裝備欄資料不完整。");
            // The array holds one 64-bit pointer per slot, so 39 slots means 312 bytes. The
            // checked multiplication rejects an overflowing capacity.
            byte[] pointers = memory.ReadBytes(slots, checked(capacity * 8));
            return new AssistantEquippedCharmSnapshot
            {
                HealthCharmId = ReadItemId(memory, BitConverter.ToUInt64(pointers, 20 * 8)),
                ManaCharmId = ReadItemId(memory, BitConverter.ToUInt64(pointers, 21 * 8))
            };
        }
    }

    // Reads durability only from slots actually backed by durable equipment.
    internal static AssistantEquipmentDurabilitySnapshot LoadEquippedDurability(AssistantGameBinding binding)
    {
        if (binding == null || binding.Process == null)
        {
            throw new InvalidOperationException("角色程序尚未綁定。");
        }
        AssistantTaskRuntime.Resolve(binding, out _, out AssistantClientLayout layout, out ulong imageBase);
        // The catalog is what decides which slots count as durable equipment.
        Dictionary<int, AssistantCatalogEntry> catalog = AssistantElementsCatalog.Load(binding.GameRoot);
        using (AssistantProcessMemory memory = new AssistantProcessMemory(binding.ProcessId))
        {
            ulong runnerObject = memory.ReadUInt64(imageBase + layout.GlobalPointerRva);
            ulong runner = memory.ReadUInt64(CheckedAdd(runnerObject, layout.GameRunOffset, "遊戲狀態"));
            ulong hostPlayer = memory.ReadUInt64(CheckedAdd(runner, layout.HostPlayerOffset, "角色狀態"));
            if (hostPlayer == 0ul) throw new InvalidOperationException("角色尚未進入遊戲世界。");
            ulong equipment = FindEquipmentInventory(memory, hostPlayer, imageBase + layout.InventoryVtableRva);
            ulong slots = memory.ReadUInt64(equipment + 24ul);
            int capacity = memory.ReadInt32(equipment + 32ul);
            // The bound of 64 limits the size of the read. The inventory found by the search
            // normally has 39 slots.
            if (slots == 0ul || capacity <= 0 || capacity > 64)
                throw new InvalidDataException("角色裝備欄資料不完整。");
            byte[] pointers = memory.ReadBytes(slots, checked(capacity * 8));
            return ReadEquipmentDurabilitySnapshot(memory, pointers, catalog);
        }
    }

    /// <summary>
    /// Sums current and maximum durability over every slot whose item id maps to an Equipment
    /// catalog entry. Empty slots, unknown ids and other kinds are skipped without error.
    /// </summary>
    private static AssistantEquipmentDurabilitySnapshot ReadEquipmentDurabilitySnapshot(
        AssistantProcessMemory memory, byte[] pointers, Dictionary<int, AssistantCatalogEntry> catalog)
    {
        AssistantEquipmentDurabilitySnapshot snapshot = new AssistantEquipmentDurabilitySnapshot();
        for (int slot = 0; slot < pointers.Length / 8; slot++)
        {
            ulong address = BitConverter.ToUInt64(pointers, slot * 8);
            if (address == 0ul) continue;
            int itemId = ReadItemId(memory, address);
            AssistantCatalogEntry entry;
            if (itemId <= 0 || !catalog.TryGetValue(itemId, out entry)
                || entry == null || entry.Kind != AssistantItemKind.Equipment) continue;
            // Current and maximum durability are two consecutive Int32 values at +156.
            byte[] state = memory.ReadBytes(address + 156ul, 8);
            int current = BitConverter.ToInt32(state, 0);
            int maximum = BitConverter.ToInt32(state, 4);
            // A single implausible pair aborts the whole read, with the item id in the message,
            // instead of skipping only that slot.
            if (maximum <= 0 || maximum > 100000000 || current < 0 || current > maximum)
                throw new InvalidDataException(
                    "裝備耐久資料尚未就緒或格式不符（物品 " + itemId.ToString()
                    + "），無法確認修理結果。");
            snapshot.RepairableCount++;
            snapshot.TotalCurrent += current;
            snapshot.TotalMaximum += maximum;
            // For example, slots holding 80/100 and 100/100 give RepairableCount 2, TotalCurrent
            // 180, TotalMaximum 200 and DamagedCount 1.
            if (current < maximum) snapshot.DamagedCount++;
        }
        // When no slot holds durable equipment, the method throws instead of returning all-zero
        // totals.
        if (snapshot.RepairableCount == 0)
        {
            throw new InvalidDataException("無法讀取已裝備物品的耐久度。");
        }
        return snapshot;
    }

    /// <summary>
    /// Scans the first 16 KB of the player object, 8 bytes at a time, and returns the first word
    /// that passes IsUsableInventory. The order of the fields therefore decides which of several
    /// matching inventories is returned.
    /// </summary>
    internal static ulong FindPocketInventory(AssistantProcessMemory memory, ulong hostPlayer, ulong inventoryVtable)
    {
        for (int offset = 0; offset < 16384; offset += 4096)
        {
            byte[] block = null;
            // Reading a whole 4 KB block is the fast path. It fails when any byte of the block is
            // unreadable, which leaves block null.
            try { block = memory.ReadBytes(hostPlayer + (ulong)offset, 4096); }
            catch { }
            if (block != null)
            {
                for (int pointerOffset = 0; pointerOffset + 8 <= block.Length; pointerOffset += 8)
                {
                    ulong candidate = BitConverter.ToUInt64(block, pointerOffset);
                    if (IsUsableInventory(memory, candidate, inventoryVtable))
                    {
                        return candidate;
                    }
                }
                // Skips the word-by-word fallback for a block that was read successfully.
                continue;
            }
            // The fallback reads each word on its own, so readable words near an unreadable region
            // are still checked.
            for (int pointerOffset = 0; pointerOffset + 8 <= 4096; pointerOffset += 8)
            {
                ulong candidate;
                try { candidate = memory.ReadUInt64(hostPlayer + (ulong)(offset + pointerOffset)); }
                catch { continue; }
                if (IsUsableInventory(memory, candidate, inventoryVtable))
                {
                    return candidate;
                }
            }
        }
        throw new InvalidOperationException("找不到角色的即時背包。");
    }

    /// <summary>
    /// Searches word by word and accepts only an inventory with exactly 39 slots. Here that
    /// capacity is what separates the equipment inventory from other inventories that share the
    /// vtable.
    /// </summary>
    private static ulong FindEquipmentInventory(AssistantProcessMemory memory, ulong hostPlayer, ulong inventoryVtable)
    {
        for (int offset = 0; offset < 16384; offset += 8)
        {
            ulong candidate;
            try { candidate = memory.ReadUInt64(hostPlayer + (ulong)offset); }
            catch { continue; }
            if (candidate == 0ul) continue;
            try
            {
                // A candidate may be any value, so a failed read through it is swallowed and the
                // scan moves on.
                if (memory.ReadUInt64(candidate) != inventoryVtable) continue;
                ulong slots = memory.ReadUInt64(candidate + 24ul);
                int capacity = memory.ReadInt32(candidate + 32ul);
                if (slots != 0ul && capacity == 39) return candidate;
            }
            catch { }
        }
        throw new InvalidOperationException("找不到角色的即時裝備欄。");
    }

    /// <summary>
    /// The item id sits at +12. A null pointer or an id outside 1..2,000,000 returns 0, which
    /// callers treat as an empty slot.
    /// </summary>
    private static int ReadItemId(AssistantProcessMemory memory, ulong itemAddress)
    {
        if (itemAddress == 0ul) return 0;
        int id = memory.ReadInt32(itemAddress + 12ul);
        return id <= 0 || id > 2000000 ? 0 : id;
    }

    /// <summary>
    /// A candidate is usable only when its vtable matches, its slot pointer is non-zero and its
    /// capacity is 1..512. Any read failure counts as not usable.
    /// </summary>
    private static bool IsUsableInventory(AssistantProcessMemory memory, ulong candidate, ulong inventoryVtable)
    {
        if (candidate == 0ul) return false;
        try
        {
            if (memory.ReadUInt64(candidate) != inventoryVtable) return false;
            ulong slots = memory.ReadUInt64(candidate + 24ul);
            int capacity = memory.ReadInt32(candidate + 32ul);
            return slots != 0ul && capacity > 0 && capacity <= 512;
        }
        catch { return false; }
    }

    /// <summary>
    /// Makes up to three attempts. Each attempt reads the pointer array, walks the items, and then
    /// reads the array again, and a mismatch or any exception starts the next attempt.
    /// </summary>
    private static AssistantInventorySnapshot ReadSnapshot(
        AssistantProcessMemory memory, ulong inventory, Dictionary<int, AssistantCatalogEntry> catalog)
    {
        Exception failure = null;
        for (int attempt = 0; attempt < 3; attempt++)
        {
            try
            {
                ulong slots = memory.ReadUInt64(inventory + 24ul);
                int capacity = memory.ReadInt32(inventory + 32ul);
                if (slots == 0ul || capacity <= 0 || capacity > 512)
                {
                    throw new InvalidDataException("即時背包格數異常。");
                }
                byte[] first = memory.ReadBytes(slots, checked(capacity * 8));
                AssistantInventorySnapshot snapshot = new AssistantInventorySnapshot { LoadedAt = DateTime.Now };
                List<string> signature = new List<string>();
                for (int slot = 0; slot < capacity; slot++)
                {
                    ulong entry = BitConverter.ToUInt64(first, slot * 8);
                    if (entry == 0ul) continue;
                    int id = memory.ReadInt32(entry + 12ul);
                    int count = memory.ReadInt32(entry + 20ul);
                    // Entries with an out-of-range id or a non-positive count are dropped silently
                    // rather than failing the read.
                    if (id <= 0 || id > 2000000 || count <= 0) continue;
                    // Adds an entry such as "3:1050:2:000000001A2B3C40" (slot, id, count, hex
                    // address). The entries are joined with "|" into PocketSignature, which
                    // therefore differs whenever any of these fields differs.
                    signature.Add(slot.ToString() + ":" + id.ToString() + ":" + count.ToString() + ":" + entry.ToString("X16"));
                    AssistantCatalogEntry metadata;
                    // A missing catalog entry leaves metadata null, so the item gets a "道具 id"
                    // name, the Unknown kind and zero mask and level.
                    catalog.TryGetValue(id, out metadata);
                    AssistantInventoryItem item = new AssistantInventoryItem
                    {
                        Id = id,
                        Position = slot,
                        Count = count,
                        NativeAddress = entry,
                        Name = metadata == null || string.IsNullOrWhiteSpace(metadata.Name)
                            ? "道具 " + id.ToString() : metadata.Name,
                        Kind = metadata == null ? AssistantItemKind.Unknown : metadata.Kind,
                        EquipMask = metadata == null ? 0 : metadata.EquipMask,
                        Level = metadata == null ? 0 : metadata.Level
                    };
                    if (item.Kind == AssistantItemKind.Equipment)
                    {
                        // An InvalidDataException thrown here fails the current attempt and causes
                        // a retry.
                        ReadEquipmentState(memory, item);
                        signature.Add("equip:" + slot.ToString() + ":" + item.RefineLevel.ToString() + ":"
                            + item.SocketCount.ToString() + ":" + item.EmbeddedCount.ToString());
                        foreach (AssistantEquipmentProperty property in item.EngravedProperties)
                        {
                            signature.Add("engrave:" + slot.ToString() + ":" + property.Id.ToString()
                                + ":" + property.Value1.ToString() + ":" + property.Value2.ToString()
                                + ":" + property.Value3.ToString());
                        }
                    }
                    snapshot.AllItems.Add(item);
                    if (item.Kind == AssistantItemKind.Equipment) snapshot.Equipment.Add(item);
                    else if (item.Kind == AssistantItemKind.SoulStone) snapshot.SoulStones.Add(item);
                    else if (item.Kind == AssistantItemKind.DragonOrb) snapshot.DragonOrbs.Add(item);
                }
                // This second read compares only the slot pointers. A change inside an item, such
                // as its count, between the two reads is not detected.
                byte[] second = memory.ReadBytes(slots, checked(capacity * 8));
                if (!Same(first, second)) throw new InvalidOperationException("背包正在變動。");
                snapshot.PocketSignature = string.Join("|", signature.ToArray());
                return snapshot;
            }
            catch (Exception ex) { failure = ex; }
        }
        // Only the last failure's message is kept. Its type and stack trace are lost.
        throw new InvalidOperationException(failure == null ? "即時背包讀取失敗。" : failure.Message);
    }

    /// <summary>
    /// Reads the refine level at +200 (0..20), the socket count at +224 (0..8) and the socket table
    /// pointer at +216, which holds one Int32 per socket.
    /// </summary>
    private static void ReadEquipmentState(AssistantProcessMemory memory, AssistantInventoryItem item)
    {
        int refine = memory.ReadInt32(item.NativeAddress + 200ul);
        int socketCount = memory.ReadInt32(item.NativeAddress + 224ul);
        if (refine < 0 || refine > 20 || socketCount < 0 || socketCount > 8) throw new InvalidDataException("裝備即時資料格式不符。");
        int embedded = 0;
        if (socketCount > 0)
        {
            ulong socketTable = memory.ReadUInt64(item.NativeAddress + 216ul);
            if (socketTable == 0ul) throw new InvalidDataException("裝備洞位資料尚未建立。");
            byte[] sockets = memory.ReadBytes(socketTable, checked(socketCount * 4));
            for (int index = 0; index < socketCount; index++)
            {
                // A positive value marks an embedded socket, so the values [5, 0, 7] give an
                // EmbeddedCount of 2.
                if (BitConverter.ToInt32(sockets, index * 4) > 0) embedded++;
            }
        }
        // These fields are assigned only after the checks above have passed.
        item.RefineLevel = refine;
        item.SocketCount = socketCount;
        item.EmbeddedCount = embedded;
        ulong propertyTable = memory.ReadUInt64(item.NativeAddress + 248ul);
        int propertyCount = memory.ReadInt32(item.NativeAddress + 256ul);
        // The property table pointer is at +248 and the row count at +256. There are at most 64
        // rows of 28 bytes, and a non-zero count requires a non-null table.
        if (propertyCount < 0 || propertyCount > 64 || (propertyCount > 0 && propertyTable == 0ul))
        {
            throw new InvalidDataException("裝備屬性資料格式不符。");
        }
        for (int index = 0; index < propertyCount; index++)
        {
            byte[] row = memory.ReadBytes(propertyTable + checked((ulong)(index * 28)), 28);
            // Rows whose byte 10 is zero are skipped.
            if (row[10] == 0) continue;
            // The id is the low 13 bits of the first Int32, so 0x00012005 gives 5.
            int id = BitConverter.ToInt32(row, 0) & 0x1FFF;
            if (id <= 0) continue;
            item.EngravedProperties.Add(new AssistantEquipmentProperty
            {
                Id = id,
                Value1 = BitConverter.ToInt32(row, 12),
                Value2 = BitConverter.ToInt32(row, 16),
                Value3 = BitConverter.ToInt32(row, 20)
            });
        }
    }

    /// <summary>
    /// Compares byte by byte. A null array or a length mismatch counts as different.
    /// </summary>
    private static bool Same(byte[] left, byte[] right)
    {
        if (left == null || right == null || left.Length != right.Length) return false;
        for (int index = 0; index < left.Length; index++) if (left[index] != right[index]) return false;
        return true;
    }

    /// <summary>
    /// A zero address throws "label + 尚未建立". A negative offset becomes a huge ulong, so the checked
    /// addition throws OverflowException.
    /// </summary>
    private static ulong CheckedAdd(ulong address, int offset, string label)
    {
        if (address == 0ul) throw new InvalidOperationException(label + "尚未建立。");
        return checked(address + (ulong)offset);
    }
}
