/*
 * Builds item catalogs from the client's element data file. The file has a header, then numbered
 * sections. Each section holds a table of record ids and compressed sizes, followed by one payload
 * block, and each record is unpacked by a bit-level back-reference decoder. Load does a full pass
 * over sections 0 to 295. It fills an item table plus engrave recipes, monster names, material
 * names and maintenance data, and the other Load* methods copy from that cache.
 * LoadTimedItemCatalog is a separate, stricter name-only pass over sections 0 to 430. Each pass
 * has its own lock and its own cache, keyed on path, length and last write time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace DragonLauncher
{
    /// <summary>
    /// Every member is static, so the two caches are shared by all callers in the process.
    /// </summary>
    internal static class AssistantElementsCatalog
    {
        /// <summary>
        /// Guards the cached* fields, which Load fills as one set after a full successful read.
        /// </summary>
        private static readonly object Sync = new object();
        /// <summary>
        /// Guards the timedName* fields, so the name-only pass never blocks, or is blocked by, the
        /// full pass.
        /// </summary>
        private static readonly object TimedNameSync = new object();
        /// <summary>
        /// Path, length and last write time of the file that produced the cached* results; a change
        /// in any of them forces a full re-read.
        /// </summary>
        private static string cachedPath;
        private static long cachedLength;
        private static DateTime cachedWriteUtc;
        /// <summary>
        /// These five fields always come from the same Read call and are replaced together inside
        /// the lock.
        /// </summary>
        private static Dictionary<int, AssistantCatalogEntry> cachedItems;
        private static List<AssistantEngraveRecipe> cachedEngraveRecipes;
        private static Dictionary<int, string> cachedMonsterNames;
        private static Dictionary<int, string> cachedMatterNames;
        private static AssistantMaintenanceCatalog cachedMaintenance;
        /// <summary>
        /// Cache key and result for LoadTimedItemCatalog, kept apart from the full-pass cache
        /// because that path may resolve to a different file.
        /// </summary>
        private static string timedNamePath;
        private static long timedNameLength;
        private static DateTime timedNameWriteUtc;
        private static Dictionary<int, AssistantCatalogEntry> timedNames;

        /// <summary>
        /// Returns the cached item table when path, length and write time still match. Otherwise it
        /// parses the file and replaces every cached result at once. Callers get the cached
        /// dictionary itself, not a copy.
        /// </summary>
        internal static Dictionary<int, AssistantCatalogEntry> Load(string gameRoot)
        {
            // A null root becomes an empty string, so the path resolves against the current
            // directory.
            string path = Path.GetFullPath(Path.Combine(gameRoot ?? "", "element", "data", "elements.data"));
            FileInfo source = new FileInfo(path);
            if (!source.Exists)
                throw new FileNotFoundException("找不到客戶端 element\\data\\elements.data。", path);

            lock (Sync)
            {
                // The FileInfo was created before the lock was taken; refreshing here makes the
                // cache check use current size and time.
                source.Refresh();
                // Path comparison ignores case, so two spellings of the same Windows path share
                // one cache entry.
                if (cachedItems != null
                    && string.Equals(cachedPath, path, StringComparison.OrdinalIgnoreCase)
                    && cachedLength == source.Length
                    && cachedWriteUtc == source.LastWriteTimeUtc)
                    return cachedItems;

                List<AssistantEngraveRecipe> recipes;
                Dictionary<int, string> monsters;
                Dictionary<int, string> matters;
                AssistantMaintenanceCatalog maintenance;
                Dictionary<int, AssistantCatalogEntry> catalog = Read(
                    path, out recipes, out monsters, out matters, out maintenance);
                // Comparing size and time before and after the read catches a file that was
                // rewritten during parsing. In that case nothing is cached and the caller is asked
                // to retry.
                FileInfo after = new FileInfo(path);
                after.Refresh();
                if (source.Length != after.Length || source.LastWriteTimeUtc != after.LastWriteTimeUtc)
                    throw new InvalidOperationException("elements.data 在分析期間被更新，請再按一次重新整理背包。");
                // The cache fields are only assigned after the stability check passes, so a failed
                // or torn read leaves the previous cache intact.
                cachedPath = path;
                cachedLength = after.Length;
                cachedWriteUtc = after.LastWriteTimeUtc;
                cachedItems = catalog;
                cachedEngraveRecipes = recipes;
                cachedMonsterNames = monsters;
                cachedMatterNames = matters;
                cachedMaintenance = maintenance;
                return cachedItems;
            }
        }

        /// <summary>
        /// Calls Load to make sure the cache is current, then returns a new list. Callers may
        /// change the result without touching the shared cache.
        /// </summary>
        internal static List<AssistantEngraveRecipe> LoadEngraveRecipes(string gameRoot)
        {
            Load(gameRoot);
            return new List<AssistantEngraveRecipe>(cachedEngraveRecipes ?? new List<AssistantEngraveRecipe>());
        }

        internal static Dictionary<int, string> LoadMonsterNames(string gameRoot)
        {
            Load(gameRoot);
            return new Dictionary<int, string>(cachedMonsterNames ?? new Dictionary<int, string>());
        }

        internal static Dictionary<int, string> LoadMatterNames(string gameRoot)
        {
            Load(gameRoot);
            return new Dictionary<int, string>(cachedMatterNames ?? new Dictionary<int, string>());
        }

        /// <summary>
        /// Unlike the other companions this returns the cached instance itself. Read always assigns
        /// a new catalog, so the null check only matters if Load never completed.
        /// </summary>
        internal static AssistantMaintenanceCatalog LoadMaintenance(string gameRoot)
        {
            Load(gameRoot);
            if (cachedMaintenance == null)
                throw new InvalidDataException("elements.data 沒有可用的掛機維護資料。");
            return cachedMaintenance;
        }

        /// <summary>
        /// Parses the whole file in a single forward pass. Sections are read in ascending order, so
        /// the extension tables from sections 5, 8 and 294 exist before sections 6, 9 and 295 look
        /// them up. Cross-section joins (recipe materials, merchant powder slots) run after the
        /// stream is closed.
        /// </summary>
        private static Dictionary<int, AssistantCatalogEntry> Read(
            string path,
            out List<AssistantEngraveRecipe> engraveRecipes,
            out Dictionary<int, string> monsterNames,
            out Dictionary<int, string> matterNames,
            out AssistantMaintenanceCatalog maintenance)
        {
            Dictionary<int, AssistantCatalogEntry> items = new Dictionary<int, AssistantCatalogEntry>();
            monsterNames = new Dictionary<int, string>();
            Dictionary<int, string> materialNames = new Dictionary<int, string>();
            // Keyed by the extension record id; filled from sections 5/294 and section 8, and read
            // back while building equipment entries.
            Dictionary<int, int> equipMasks = new Dictionary<int, int>();
            Dictionary<int, int> equipLevels = new Dictionary<int, int>();
            Dictionary<int, AssistantEngraveAttribute> engraveAddons =
                new Dictionary<int, AssistantEngraveAttribute>();
            // Raw requirement records with their id prepended, turned into recipes only after
            // every addon name from section 0 is known.
            List<byte[]> engraveRecipeRecords = new List<byte[]>();
            maintenance = new AssistantMaintenanceCatalog();
            Dictionary<int, AssistantSellServiceDefinition> sellServices =
                new Dictionary<int, AssistantSellServiceDefinition>();
            List<AssistantMaintenanceNpcDefinition> npcDefinitions =
                new List<AssistantMaintenanceNpcDefinition>();

            // Sharing read, write and delete lets the client keep the file open or replace it
            // while it is being read; the size and time check in Load covers that case.
            using (FileStream input = new FileStream(
                path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (BinaryReader reader = new BinaryReader(input, Encoding.UTF8))
            {
                // The header values are read only to advance the stream; the three length-prefixed
                // blocks are skipped with size limits.
                ReadUInt32(reader, input, "版本");
                ReadUInt32(reader, input, "時間戳");
                SkipBlock(reader, input, "原始中繼資料", 32 * 1024 * 1024);
                ReadUInt32(reader, input, "匯出器標記");
                SkipBlock(reader, input, "匯出器名稱", 4 * 1024);
                ReadUInt32(reader, input, "匯出器時間");
                ReadUInt32(reader, input, "硬體標記");
                SkipBlock(reader, input, "硬體資料", 4 * 1024);

                // Every section from 0 to 295 must be present in order; a missing count raises
                // EndOfStreamException via Require.
                for (int section = 0; section <= 295; section++)
                {
                    int count = ReadInt32(reader, input, "第 " + section + " 段數量");
                    // Rejects negative or huge counts before arrays of that size are allocated.
                    if (count < 0 || count > 200000)
                        throw new InvalidDataException("elements.data 第 " + section + " 段數量異常。");
                    if (count == 0)
                        continue;

                    // The id and size table comes first for the whole section, and each size is a
                    // 16-bit compressed length.
                    uint[] ids = new uint[count];
                    ushort[] sizes = new ushort[count];
                    long compressedSize = 0;
                    for (int i = 0; i < count; i++)
                    {
                        ids[i] = ReadUInt32(reader, input, "第 " + section + " 段 ID");
                        sizes[i] = ReadUInt16(reader, input, "第 " + section + " 段壓縮長度");
                        compressedSize += sizes[i];
                    }
                    uint payloadSize = ReadUInt32(reader, input, "第 " + section + " 段資料長度");
                    // The declared payload size must equal the sum of the compressed sizes and fit
                    // in the rest of the file; otherwise record boundaries could not be trusted.
                    if (compressedSize != payloadSize || payloadSize > input.Length - input.Position)
                        throw new InvalidDataException("elements.data 第 " + section + " 段資料長度不一致。");

                    AssistantItemKind kind;
                    int nameOffset;
                    // Target only tells whether the section feeds the item table; the other flags
                    // pick out the auxiliary sections.
                    bool equipment = Target(section, out kind, out nameOffset);
                    bool equipRequirement = section >= 140 && section <= 150;
                    bool equipExtension = section == 5 || section == 294;
                    bool weaponExtension = section == 8;
                    bool monsterRecord = section == 38;
                    bool engraveAddonRecord = section == 0;
                    bool maintenanceRecord = section == 40 || section == 57 || section == 113 || section == 114;
                    int materialNameOffset = MaterialNameOffset(section);
                    // Sections no branch uses are skipped by seeking past the payload without
                    // reading it.
                    if (!equipment && !equipRequirement && !equipExtension && !weaponExtension
                        && !monsterRecord && !engraveAddonRecord && !maintenanceRecord
                        && materialNameOffset < 0)
                    {
                        input.Position += payloadSize;
                        continue;
                    }

                    // The checked cast throws OverflowException rather than wrapping if a size
                    // exceeds int range.
                    byte[] payload = reader.ReadBytes(checked((int)payloadSize));
                    if (payload.Length != payloadSize)
                        throw new EndOfStreamException("elements.data 第 " + section + " 段讀取不完整。");

                    int cursor = 0;
                    for (int i = 0; i < count; i++)
                    {
                        int compressed = sizes[i];
                        // Table ids above int.MaxValue become 0, and the first four bytes of the
                        // decompressed record are then used as the id instead.
                        int id = ids[i] <= int.MaxValue ? (int)ids[i] : 0;
                        string name = "";
                        byte[] record = null;
                        // Records with size 0 or that fail to decode keep an empty name and a null
                        // record, and later branches check for null before reading fields.
                        if (compressed > 0 && TryDecompress(payload, cursor, compressed, out record))
                        {
                            if (record.Length >= 4)
                            {
                                int decompressedId = BitConverter.ToInt32(record, 0);
                                if (id == 0)
                                    id = decompressedId;
                            }
                            // Each section kind stores its UTF-16 name at its own byte offset: 8
                            // for monsters, 12 for requirement records, 4 for the extension and
                            // maintenance sections, and otherwise the offset from
                            // MaterialNameOffset or Target.
                            if (monsterRecord)
                                name = ReadName(record, 8, 64);
                            else if (section == 0)
                                name = ReadName(record, 4, 32);
                            else if (equipExtension || weaponExtension)
                                name = ReadName(record, 4, 32);
                            else if (equipRequirement)
                                name = ReadName(record, 12, 32);
                            else if (maintenanceRecord)
                                name = ReadName(record, 4, 32);
                            else if (materialNameOffset >= 0)
                                name = ReadName(record, materialNameOffset, 32);
                            else
                                name = ReadName(record, nameOffset, 32);
                        }
                        // The cursor advances by the declared size even when decoding fails, so
                        // one bad record does not shift the ones after it.
                        cursor += compressed;

                        // Records whose id is still zero or negative after the fallback are
                        // dropped from every table.
                        if (id <= 0)
                            continue;
                        // Section 40 gives the sell service definitions that the merchant lookup
                        // after the loop joins against.
                        if (section == 40)
                        {
                            if (record != null)
                                sellServices[id] = ReadSellService(record);
                        }
                        else if (section == 57)
                        {
                            if (!string.IsNullOrWhiteSpace(name))
                                maintenance.NpcNames[id] = name;
                            // Records shorter than 752 bytes still register the name above but
                            // yield no service ids, because the reads at 740 and 748 need four
                            // bytes each.
                            if (record != null && record.Length >= 752)
                            {
                                int sellServiceId = BitConverter.ToInt32(record, 740);
                                int repairServiceId = BitConverter.ToInt32(record, 748);
                                npcDefinitions.Add(new AssistantMaintenanceNpcDefinition
                                {
                                    Id = id,
                                    Name = name,
                                    SellServiceId = sellServiceId,
                                    RepairServiceId = repairServiceId
                                });
                                // Only NPCs with a positive repair service id count as repair
                                // NPCs; all qualifying NPCs go into npcDefinitions for the powder
                                // vendor search.
                                if (repairServiceId > 0)
                                    maintenance.RepairNpcIds.Add(id);
                            }
                        }
                        else if (section == 113 || section == 114)
                        {
                            (section == 113 ? maintenance.HealthCharmIds : maintenance.ManaCharmIds).Add(id);
                            // Every id in these two sections is collected, and only an exact
                            // simplified or traditional name match also enters the target list.
                            if (IsExactName(name,
                                section == 113 ? "幻金护身符" : "幻金守神符",
                                section == 113 ? "幻金護身符" : "幻金守神符"))
                                (section == 113 ? maintenance.TargetHealthCharmIds : maintenance.TargetManaCharmIds).Add(id);
                        }
                        else if (monsterRecord)
                        {
                            if (!string.IsNullOrWhiteSpace(name))
                                monsterNames[id] = name;
                        }
                        else if (engraveAddonRecord)
                        {
                            if (!string.IsNullOrWhiteSpace(name))
                            {
                                // The id is masked to its low 13 bits, the same mask
                                // BuildEngraveRecipes applies to recipe attribute indexes, so the
                                // two sides match.
                                AssistantEngraveAttribute attribute = new AssistantEngraveAttribute
                                {
                                    Id = id & 0x1fff,
                                    Name = name
                                };
                                if (record != null && record.Length >= 84)
                                {
                                    // FLOAT 值位於原始記錄偏移 +72。
                                    int rawValue = BitConverter.ToInt32(record, 72);
                                    float floatValue = BitConverter.ToSingle(record, 72);
                                    // The four bytes at 72 are treated as a float when their
                                    // integer reading is large but their float reading is small
                                    // and finite. For example, 1.5f has raw bits 0x3FC00000 =
                                    // 1069547520, above 1000000, and 1.5 is under 10000, so it is
                                    // a float. A plain integer 50 fails the first test and stays
                                    // an integer.
                                    if (Math.Abs((long)rawValue) > 1000000
                                        && !float.IsNaN(floatValue)
                                        && !float.IsInfinity(floatValue)
                                        && Math.Abs(floatValue) < 10000f)
                                    {
                                        attribute.FloatValue = true;
                                        // Names containing either of the first two substrings
                                        // match both checks and get ValueScale 100 and
                                        // AbsoluteValue. A name with only "%" gets the scale
                                        // alone, and one with only the interval wording gets
                                        // AbsoluteValue alone.
                                        bool percentageName = name.IndexOf("吟唱", StringComparison.OrdinalIgnoreCase) >= 0
                                            || name.IndexOf("施法", StringComparison.OrdinalIgnoreCase) >= 0
                                            || name.IndexOf("%", StringComparison.OrdinalIgnoreCase) >= 0;
                                        if (percentageName)
                                            attribute.ValueScale = 100m;
                                        bool absoluteName = name.IndexOf("吟唱", StringComparison.OrdinalIgnoreCase) >= 0
                                            || name.IndexOf("施法", StringComparison.OrdinalIgnoreCase) >= 0
                                            || name.IndexOf("攻击间隔", StringComparison.OrdinalIgnoreCase) >= 0
                                            || name.IndexOf("攻擊間隔", StringComparison.OrdinalIgnoreCase) >= 0;
                                        if (absoluteName)
                                            attribute.AbsoluteValue = true;
                                    }
                                }
                                // A later addon whose masked id collides with an earlier one
                                // replaces it.
                                engraveAddons[attribute.Id] = attribute;
                            }
                        }
                        else if (equipExtension)
                        {
                            // Records under 72 bytes are ignored because the value is read from
                            // offset 68.
                            if (record != null && record.Length >= 72)
                                equipMasks[id] = BitConverter.ToInt32(record, 68);
                        }
                        else if (weaponExtension)
                        {
                            if (record != null && record.Length >= 72)
                                equipLevels[id] = BitConverter.ToInt32(record, 68);
                        }
                        else if (equipRequirement)
                        {
                            if (record != null)
                            {
                                // The section id is copied into the first four bytes, so
                                // BuildEngraveRecipes sees the record shifted by four with the id
                                // in front.
                                byte[] withId = new byte[record.Length + 4];
                                Buffer.BlockCopy(BitConverter.GetBytes(id), 0, withId, 0, 4);
                                Buffer.BlockCopy(record, 0, withId, 4, record.Length);
                                engraveRecipeRecords.Add(withId);
                            }
                        }
                        else if (materialNameOffset >= 0)
                        {
                            if (!string.IsNullOrWhiteSpace(name))
                                materialNames[id] = name;
                            // Names are matched exactly in either script; a near-match name is not
                            // treated as repair powder.
                            if (IsExactName(name, "黄昏修理光粉", "黃昏修理光粉"))
                                maintenance.RepairPowderIds.Add(id);
                            // One fixed id in section 73 counts as a return item whatever its
                            // name, in addition to any record with the exact return scroll name.
                            if ((section == 73 && id == 120186)
                                || IsExactName(name, "鹏程客栈传送卷轴", "鵬程客棧傳送卷軸"))
                                maintenance.ReturnItemIds.Add(id);
                        }
                        else
                        {
                            // Catalog entries always get a name, falling back to a generic label
                            // with the id.
                            if (string.IsNullOrWhiteSpace(name))
                                name = "道具 " + id;
                            int mask = 0;
                            int level = 0;
                            if (kind == AssistantItemKind.Equipment && record != null)
                            {
                                // Section 3 items always get mask 1, and a level only when the
                                // record reaches offset 620.
                                if (section == 3)
                                {
                                    mask = 1;
                                    if (record.Length >= 624)
                                        level = BitConverter.ToInt32(record, 620);
                                }
                                else if ((section == 6 || section == 295) && record.Length >= 372)
                                {
                                    // The extension id at offset 8 indexes equipMasks. An id with
                                    // no entry leaves mask 0, because TryGetValue sets the out
                                    // value to default on a miss.
                                    int extensionId = BitConverter.ToInt32(record, 8);
                                    equipMasks.TryGetValue(extensionId, out mask);
                                    level = BitConverter.ToInt32(record, 368);
                                }
                                else if (section == 9)
                                {
                                    int extensionId = record.Length >= 12 ? BitConverter.ToInt32(record, 8) : 0;
                                    equipLevels.TryGetValue(extensionId, out mask);
                                    if (record.Length >= 464)
                                        level = BitConverter.ToInt32(record, 460);
                                }
                            }
                            AssistantCatalogEntry existing;
                            // An id repeated within the same kind is overwritten by the later
                            // record; an id seen under two different kinds aborts the whole read.
                            if (items.TryGetValue(id, out existing) && existing.Kind != kind)
                                throw new InvalidDataException("elements.data 道具 ID " + id + " 同時出現在不同輔助分類。");
                            items[id] = new AssistantCatalogEntry
                            {
                                Name = name,
                                Kind = kind,
                                EquipMask = mask,
                                Level = level
                            };
                        }
                    }
                }
            }

            // Runs after all sections are read, so every addon from section 0 is available to name
            // recipe attributes.
            engraveRecipes = BuildEngraveRecipes(engraveRecipeRecords, engraveAddons);
            foreach (AssistantEngraveRecipe recipe in engraveRecipes)
            {
                foreach (AssistantEngraveMaterial material in recipe.Materials)
                {
                    string matterName;
                    AssistantCatalogEntry item;
                    // Material names come first from the material sections and then from the item
                    // table; materials found in neither keep the generic label set in
                    // BuildEngraveRecipes.
                    if (materialNames.TryGetValue(material.Id, out matterName) && !string.IsNullOrWhiteSpace(matterName))
                        material.Name = matterName;
                    else if (items.TryGetValue(material.Id, out item) && item != null && !string.IsNullOrWhiteSpace(item.Name))
                        material.Name = item.Name;
                }
            }
            // Starts from the material names and then lets item-table names overwrite any id that
            // appears in both.
            matterNames = new Dictionary<int, string>(materialNames);
            foreach (KeyValuePair<int, AssistantCatalogEntry> item in items)
                if (item.Value != null && !string.IsNullOrWhiteSpace(item.Value.Name))
                    matterNames[item.Key] = item.Value.Name;
            // These two ids are assigned last, so their fixed names win over anything read from
            // the file.
            matterNames[3044] = "金幣";
            matterNames[61691] = "銀幣";

            // 每個百寶商人模板各自記錄光粉在其販售服務中的位置。
            foreach (AssistantMaintenanceNpcDefinition npc in npcDefinitions)
            {
                // Because && binds tighter than ||, an NPC is skipped when it has no sell service,
                // has a blank name, or has a name containing neither merchant spelling.
                if (npc.SellServiceId <= 0 || string.IsNullOrWhiteSpace(npc.Name)
                    || npc.Name.IndexOf("百宝商人", StringComparison.Ordinal) < 0
                    && npc.Name.IndexOf("百寶商人", StringComparison.Ordinal) < 0)
                    continue;
                AssistantSellServiceDefinition service;
                if (!sellServices.TryGetValue(npc.SellServiceId, out service) || service == null)
                    continue;
                // RepairPowderIds is in file order, so the first powder this service sells is
                // chosen and the search stops there.
                foreach (int powderId in maintenance.RepairPowderIds)
                {
                    int vendorIndex;
                    if (!service.ItemIndexes.TryGetValue(powderId, out vendorIndex))
                        continue;
                    // Keyed by NPC template id, so a later definition with the same id replaces
                    // the earlier vendor entry.
                    maintenance.PowderVendors[npc.Id] = new AssistantMaintenanceVendor
                    {
                        NpcTemplateId = npc.Id,
                        NpcName = npc.Name,
                        ItemId = powderId,
                        VendorIndex = vendorIndex
                    };
                    break;
                }
            }

            return items;
        }

        /// <summary>
        /// Maps each item id to its flat slot number across up to 8 pages of 32 rows. Each page
        /// starts 672 bytes after the previous one from base 100, and each row is 20 bytes with the
        /// item id first. A record under 100 bytes gives an empty map.
        /// </summary>
        private static AssistantSellServiceDefinition ReadSellService(byte[] record)
        {
            AssistantSellServiceDefinition service = new AssistantSellServiceDefinition();
            if (record == null || record.Length < 100)
                return service;
            for (int page = 0; page < 8; page++)
            {
                // Worked example: page 1, row 2 sits at 100 + 672 + 40 = 812 and gets index 1 * 32
                // + 2 = 34.
                int pageBase = 100 + page * 672;
                for (int row = 0; row < 32; row++)
                {
                    int offset = pageBase + row * 20;
                    if (offset + 4 > record.Length)
                        return service;
                    int itemId = BitConverter.ToInt32(record, offset);
                    // Only the first slot of a repeated item is kept, and ids of zero or below
                    // mark empty rows.
                    if (itemId > 0 && !service.ItemIndexes.ContainsKey(itemId))
                        service.ItemIndexes[itemId] = page * 32 + row;
                }
            }
            return service;
        }

        /// <summary>
        /// Ordinal comparison, so case, width and script variants other than the two given strings
        /// never match.
        /// </summary>
        private static bool IsExactName(string value, string simplified, string traditional)
        {
            return string.Equals(value, simplified, StringComparison.Ordinal)
                || string.Equals(value, traditional, StringComparison.Ordinal);
        }

        /// <summary>
        /// Turns id-prefixed requirement records into recipes. It checks the header fields at 204
        /// to 220 against fixed ranges, then reads up to 8 material pairs from offset 224 and up to
        /// 32 attribute slots from offset 304. Recipes that end with no attributes are dropped, and
        /// the rest are returned sorted by id.
        /// </summary>
        private static List<AssistantEngraveRecipe> BuildEngraveRecipes(
            List<byte[]> records,
            Dictionary<int, AssistantEngraveAttribute> addonDefinitions)
        {
            List<AssistantEngraveRecipe> recipes = new List<AssistantEngraveRecipe>();
            foreach (byte[] prefixed in records)
            {
                // 228 bytes with the prefix means at least 224 bytes of record, enough for every
                // header field read below.
                if (prefixed == null || prefixed.Length < 228)
                    continue;
                int id = BitConverter.ToInt32(prefixed, 0);
                byte[] record = new byte[prefixed.Length - 4];
                Buffer.BlockCopy(prefixed, 4, record, 0, record.Length);
                // Offsets here are relative to the record after the four-byte id prefix has been
                // stripped.
                int type = BitConverter.ToInt32(record, 204);
                int equipMask = BitConverter.ToInt32(record, 208);
                int minimumLevel = BitConverter.ToInt32(record, 212);
                int maximumLevel = BitConverter.ToInt32(record, 216);
                int durationTicks = BitConverter.ToInt32(record, 220);
                // Records outside these ranges are skipped rather than failing the load, since
                // this section range also holds records that are not recipes.
                if (type < 0 || type > 100 || equipMask == 0
                    || minimumLevel < 0 || maximumLevel < minimumLevel || maximumLevel > 1000
                    || durationTicks < 0 || durationTicks > 100000)
                    continue;
                string name = ReadName(record, 12, 32);
                AssistantEngraveRecipe recipe = new AssistantEngraveRecipe
                {
                    Id = id,
                    Name = string.IsNullOrWhiteSpace(name) ? "雕刻配方 " + id : name,
                    DurationTicks = durationTicks,
                    EquipMask = equipMask,
                    MinimumEquipmentLevel = minimumLevel,
                    MaximumEquipmentLevel = maximumLevel
                };
                // Each pair is id then count, eight bytes apart; the loop stops early at the end
                // of a short record, and pairs with a non-positive id or count are left out.
                for (int i = 0; i < 8 && 224 + i * 8 + 8 <= record.Length; i++)
                {
                    int materialId = BitConverter.ToInt32(record, 224 + i * 8);
                    int count = BitConverter.ToInt32(record, 228 + i * 8);
                    if (materialId > 0 && count > 0)
                        recipe.Materials.Add(new AssistantEngraveMaterial
                        {
                            Id = materialId,
                            Count = count,
                            Name = "道具 " + materialId
                        });
                }
                HashSet<int> seenAddonIds = new HashSet<int>();
                // The attribute slots are eight bytes apart; only the first four bytes of each are
                // read here.
                for (int i = 0; i < 32 && 304 + i * 8 + 8 <= record.Length; i++)
                {
                    int descriptionIndex = BitConverter.ToInt32(record, 304 + i * 8);
                    int addonId = descriptionIndex & 0x1fff;
                    // The low 13 bits select the addon; zero and repeats within one recipe are
                    // ignored, so each attribute appears once.
                    if (addonId <= 0 || !seenAddonIds.Add(addonId))
                        continue;
                    AssistantEngraveAttribute definition;
                    if (!addonDefinitions.TryGetValue(addonId, out definition) || definition == null)
                        definition = new AssistantEngraveAttribute { Id = addonId, Name = "屬性 " + addonId };
                    recipe.Attributes.Add(new AssistantEngraveAttribute
                    {
                        Id = addonId,
                        Name = definition.Name,
                        FloatValue = definition.FloatValue,
                        ValueScale = definition.ValueScale,
                        AbsoluteValue = definition.AbsoluteValue
                    });
                }
                // A recipe whose slots all resolved to zero or duplicates is not returned.
                if (recipe.Attributes.Count > 0)
                    recipes.Add(recipe);
            }

            // Sorting by id gives a stable order no matter which requirement section each record
            // came from.
            recipes.Sort(delegate(AssistantEngraveRecipe left, AssistantEngraveRecipe right)
            {
                return left.Id.CompareTo(right.Id);
            });
            return recipes;
        }

        /// <summary>
        /// Returns true only for sections that feed the item table, and gives their kind and name
        /// offset; any other section reports Unknown with offset 0.
        /// </summary>
        private static bool Target(int section, out AssistantItemKind kind, out int nameOffset)
        {
            if (section == 3 || section == 6 || section == 9 || section == 295)
            {
                kind = AssistantItemKind.Equipment;
                nameOffset = 12;
                return true;
            }
            if (section == 35)
            {
                kind = AssistantItemKind.SoulStone;
                nameOffset = 8;
                return true;
            }
            if (section == 106)
            {
                kind = AssistantItemKind.DragonOrb;
                nameOffset = 4;
                return true;
            }
            kind = AssistantItemKind.Unknown;
            nameOffset = 0;
            return false;
        }

        /// <summary>
        /// Sections whose records only supply material names; -1 means the section is not one of
        /// them.
        /// </summary>
        private static int MaterialNameOffset(int section)
        {
            switch (section)
            {
                case 15:
                    return 12;
                case 27:
                case 73:
                case 74:
                    return 4;
                default:
                    return -1;
            }
        }

        /// <summary>
        /// Reads a UTF-16LE name of at most characterCount characters starting at offset, stopping
        /// at the first two-byte zero on a character boundary. For example, offset 4 and 32
        /// characters scan bytes 4 to 67, cut short by the record end. Invalid offsets return an
        /// empty string.
        /// </summary>
        private static string ReadName(byte[] record, int offset, int characterCount)
        {
            int limit = Math.Min(record.Length, offset + characterCount * 2);
            if (offset < 0 || offset >= limit)
                return "";
            int end = offset;
            // Steps two bytes at a time from offset, so an odd limit leaves its last byte unread.
            while (end + 1 < limit && (record[end] != 0 || record[end + 1] != 0))
                end += 2;
            return Encoding.Unicode.GetString(record, offset, end - offset).Trim();
        }

        // 元素資料的每筆記錄都經過壓縮，先還原完整記錄再讀取名稱與欄位。
        private static bool TryDecompress(byte[] input, int inputOffset, int inputLength, out byte[] record)
        {
            record = null;
            // Rejects empty or out-of-range slices up front, so Peek32 never indexes outside the
            // slice it was given.
            if (inputLength <= 0 || inputLength > 9217
                || inputOffset < 0 || inputOffset + inputLength > input.Length)
                return false;

            // Decoded records are capped at 8192 bytes; any literal or copy that would pass the
            // cap fails the whole record.
            byte[] output = new byte[8192];
            int outputLength = 0;
            int bitsRead = 0;
            int inputBits = inputLength * 8;

            // Decoding continues while at least 8 bits remain, so a final partial byte of padding
            // is never read as a code.
            while (inputBits > bitsRead + 7)
            {
                uint bits = Peek32(input, inputOffset, inputLength, bitsRead);
                // A leading 0 bit means a literal: the top 8 bits are the byte, so values 0 to 127
                // cost 8 bits.
                if (bits < 0x80000000u)
                {
                    if (outputLength >= output.Length)
                        return false;
                    output[outputLength++] = (byte)(bits >> 24);
                    bitsRead += 8;
                    continue;
                }
                // A 10 prefix is a literal with the high bit set: 7 payload bits are ORed with
                // 0x80 for 9 bits total. For example, 0xA0800000 has top nine bits 0x141, which
                // gives 0xC1.
                if (bits < 0xc0000000u)
                {
                    if (outputLength >= output.Length)
                        return false;
                    output[outputLength++] = (byte)(((bits >> 23) | 0x80u) & 0xffu);
                    bitsRead += 9;
                    continue;
                }

                int distance;
                int length;
                // A 1111 prefix is a back-reference with a 6-bit distance, followed by a length
                // code: 0 means 3, and 10xx, 110xxx, 1110xxxx and so on give 4 to 7, 8 to 15, 16
                // to 31 and up. For example, 0xF0400000 gives distance 1, then a 0 bit for length
                // 3, consuming 11 bits: repeat the previous byte three times.
                if (bits >= 0xf0000000u)
                {
                    distance = (int)(bits >> 22) & 0x3f;
                    bits <<= 10;
                    if (bits < 0x80000000u) { length = 3; bitsRead += 11; }
                    else if (bits < 0xc0000000u) { length = 4 | ((int)(bits >> 28) & 0x03); bitsRead += 14; }
                    else if (bits < 0xe0000000u) { length = 8 | ((int)(bits >> 26) & 0x07); bitsRead += 16; }
                    else if (bits < 0xf0000000u) { length = 16 | ((int)(bits >> 24) & 0x0f); bitsRead += 18; }
                    else if (bits < 0xf8000000u) { length = 32 | ((int)(bits >> 22) & 0x1f); bitsRead += 20; }
                    else if (bits < 0xfc000000u) { length = 64 | ((int)(bits >> 20) & 0x3f); bitsRead += 22; }
                    else if (bits < 0xfe000000u) { length = 128 | ((int)(bits >> 18) & 0x7f); bitsRead += 24; }
                    else
                    {
                        // Length codes of 256 and up do not fit in the same 32-bit window, so the
                        // 10 bits of prefix and distance are consumed and a fresh window is read
                        // for the length.
                        bitsRead += 10;
                        bits = Peek32(input, inputOffset, inputLength, bitsRead);
                        if (bits < 0xff000000u) { length = 256 | ((int)(bits >> 16) & 0xff); bitsRead += 16; }
                        else if (bits < 0xff800000u) { length = 512 | ((int)(bits >> 14) & 0x1ff); bitsRead += 18; }
                        else if (bits < 0xffc00000u) { length = 1024 | ((int)(bits >> 12) & 0x3ff); bitsRead += 20; }
                        else if (bits < 0xffe00000u) { length = 2048 | ((int)(bits >> 10) & 0x7ff); bitsRead += 22; }
                        else if (bits < 0xfff00000u) { length = 4096 | ((int)(bits >> 8) & 0xfff); bitsRead += 24; }
                        else return false;
                    }
                }
                else if (bits >= 0xe0000000u)
                {
                    // A 1110 prefix carries an 8-bit distance offset by 0x40, covering 64 to 319,
                    // and uses the same length codes.
                    distance = ((int)(bits >> 20) & 0xff) + 0x40;
                    bits <<= 12;
                    if (bits < 0x80000000u) { length = 3; bitsRead += 13; }
                    else if (bits < 0xc0000000u) { length = 4 | ((int)(bits >> 28) & 0x03); bitsRead += 16; }
                    else if (bits < 0xe0000000u) { length = 8 | ((int)(bits >> 26) & 0x07); bitsRead += 18; }
                    else if (bits < 0xf0000000u) { length = 16 | ((int)(bits >> 24) & 0x0f); bitsRead += 20; }
                    else if (bits < 0xf8000000u) { length = 32 | ((int)(bits >> 22) & 0x1f); bitsRead += 22; }
                    else if (bits < 0xfc000000u) { length = 64 | ((int)(bits >> 20) & 0x3f); bitsRead += 24; }
                    else
                    {
                        bitsRead += 12;
                        bits = Peek32(input, inputOffset, inputLength, bitsRead);
                        if (bits < 0xfe000000u) { length = 128 | ((int)(bits >> 18) & 0x7f); bitsRead += 14; }
                        else if (bits < 0xff000000u) { length = 256 | ((int)(bits >> 16) & 0xff); bitsRead += 16; }
                        else if (bits < 0xff800000u) { length = 512 | ((int)(bits >> 14) & 0x1ff); bitsRead += 18; }
                        else if (bits < 0xffc00000u) { length = 1024 | ((int)(bits >> 12) & 0x3ff); bitsRead += 20; }
                        else if (bits < 0xffe00000u) { length = 2048 | ((int)(bits >> 10) & 0x7ff); bitsRead += 22; }
                        else if (bits < 0xfff00000u) { length = 4096 | ((int)(bits >> 8) & 0xfff); bitsRead += 24; }
                        else return false;
                    }
                }
                else
                {
                    // A 110 prefix carries a 13-bit distance offset by 0x140, covering 320 to
                    // 8511; its 16 header bits leave room for only short length codes in this
                    // window.
                    distance = ((int)(bits >> 16) & 0x1fff) + 0x140;
                    bits <<= 16;
                    if (bits < 0x80000000u) { length = 3; bitsRead += 17; }
                    else if (bits < 0xc0000000u) { length = 4 | ((int)(bits >> 28) & 0x03); bitsRead += 20; }
                    else if (bits < 0xe0000000u) { length = 8 | ((int)(bits >> 26) & 0x07); bitsRead += 22; }
                    else if (bits < 0xf0000000u) { length = 16 | ((int)(bits >> 24) & 0x0f); bitsRead += 24; }
                    else
                    {
                        // Lengths of 32 and up are decoded from a new window after the 16 header
                        // bits, so each bitsRead step below counts only the length code.
                        bitsRead += 16;
                        bits = Peek32(input, inputOffset, inputLength, bitsRead);
                        if (bits < 0xf8000000u) { length = 32 | ((int)(bits >> 22) & 0x1f); bitsRead += 10; }
                        else if (bits < 0xfc000000u) { length = 64 | ((int)(bits >> 20) & 0x3f); bitsRead += 12; }
                        else if (bits < 0xfe000000u) { length = 128 | ((int)(bits >> 18) & 0x7f); bitsRead += 14; }
                        else if (bits < 0xff000000u) { length = 256 | ((int)(bits >> 16) & 0xff); bitsRead += 16; }
                        else if (bits < 0xff800000u) { length = 512 | ((int)(bits >> 14) & 0x1ff); bitsRead += 18; }
                        else if (bits < 0xffc00000u) { length = 1024 | ((int)(bits >> 12) & 0x3ff); bitsRead += 20; }
                        else if (bits < 0xffe00000u) { length = 2048 | ((int)(bits >> 10) & 0x7ff); bitsRead += 22; }
                        else if (bits < 0xfff00000u) { length = 4096 | ((int)(bits >> 8) & 0xfff); bitsRead += 24; }
                        else return false;
                    }
                }

                // A distance reaching before the start of the output, or a copy past the 8192-byte
                // cap, rejects the record.
                if (distance <= 0 || distance > outputLength || length <= 0 || outputLength + length > output.Length)
                    return false;
                // Copies byte by byte so a distance shorter than the length repeats freshly
                // written bytes. Distance 1 with length 3 after 'A' gives 'AAAA'.
                for (int i = 0; i < length; i++)
                {
                    output[outputLength] = output[outputLength - distance];
                    outputLength++;
                }
            }

            // Input that decodes to nothing counts as failure, so callers can rely on a non-empty
            // record when this returns true.
            if (outputLength <= 0)
                return false;
            record = new byte[outputLength];
            Buffer.BlockCopy(output, 0, record, 0, outputLength);
            return true;
        }

        /// <summary>
        /// Returns 32 bits starting at bitPosition within the slice, big-endian, with bytes past
        /// the slice read as zero. The left shift by the bit offset fills the low bits with zeros.
        /// For example, position 11 loads bytes 1 to 4 and shifts left by 3.
        /// </summary>
        private static uint Peek32(byte[] input, int inputOffset, int inputLength, int bitPosition)
        {
            int bytePosition = bitPosition >> 3;
            int bitOffset = bitPosition & 7;
            uint value = 0;
            for (int i = 0; i < 4; i++)
            {
                int sourcePosition = bytePosition + i;
                value <<= 8;
                value |= sourcePosition < inputLength
                    ? input[inputOffset + sourcePosition]
                    : 0u;
            }
            return value << bitOffset;
        }

        /// <summary>
        /// Reads a 32-bit length and seeks past that many bytes, refusing lengths above maximum or
        /// beyond the end of the file.
        /// </summary>
        private static void SkipBlock(
            BinaryReader reader,
            FileStream stream,
            string label,
            int maximum)
        {
            uint length = ReadUInt32(reader, stream, label + "長度");
            if (length > maximum || length > stream.Length - stream.Position)
                throw new InvalidDataException("elements.data " + label + "長度異常。");
            stream.Position += length;
        }

        /// <summary>
        /// The Read* helpers check the remaining length first, so a short file raises
        /// EndOfStreamException with the field label rather than a bare reader error.
        /// </summary>
        private static int ReadInt32(BinaryReader reader, FileStream stream, string label)
        {
            Require(stream, 4, label);
            return reader.ReadInt32();
        }

        private static uint ReadUInt32(BinaryReader reader, FileStream stream, string label)
        {
            Require(stream, 4, label);
            return reader.ReadUInt32();
        }

        private static ushort ReadUInt16(BinaryReader reader, FileStream stream, string label)
        {
            Require(stream, 2, label);
            return reader.ReadUInt16();
        }

        /// <summary>
        /// Compares against the stream length; the position is not advanced here.
        /// </summary>
        private static void Require(FileStream stream, int bytes, string label)
        {
            if (stream.Position + bytes > stream.Length)
                throw new EndOfStreamException("elements.data 缺少" + label + "。");
        }

        /// <summary>
        /// Tries the element/data folder, then the client root, then a data folder, and returns the
        /// first that exists. If none exists, the error names the first candidate.
        /// </summary>
        internal static string ResolveTimedElementsPath(string gameRoot)
        {
            string root = Path.GetFullPath(gameRoot ?? "");
            string[] relative = {
                Path.Combine("element", "data", "elements.data"),
                "elements.data",
                Path.Combine("data", "elements.data")
            };
            foreach (string item in relative)
            {
                string path = Path.Combine(root, item);
                if (File.Exists(path))
                    return path;
            }
            throw new FileNotFoundException("找不到客戶端 elements.data（element\\data 或客戶端根目錄）。", Path.Combine(root, relative[0]));
        }

        /// <summary>
        /// Name-only catalog with its own lock and cache, using the same before and after size and
        /// time check as Load. It can therefore resolve to a different file than Load uses.
        /// </summary>
        internal static Dictionary<int, AssistantCatalogEntry> LoadTimedItemCatalog(string gameRoot)
        {
            string path = ResolveTimedElementsPath(gameRoot);
            lock (TimedNameSync)
            {
                FileInfo source = new FileInfo(path);
                source.Refresh();
                if (timedNames != null
                    && string.Equals(path, timedNamePath, StringComparison.OrdinalIgnoreCase)
                    && source.Length == timedNameLength
                    && source.LastWriteTimeUtc == timedNameWriteUtc)
                    return timedNames;
                Dictionary<int, AssistantCatalogEntry> catalog = ReadTimedItemCatalog(path);
                FileInfo after = new FileInfo(path);
                after.Refresh();
                if (source.Length != after.Length || source.LastWriteTimeUtc != after.LastWriteTimeUtc)
                    throw new InvalidOperationException("elements.data 在名稱讀取期間被更新，請重新讀取包裹。");
                timedNames = catalog;
                timedNamePath = path;
                timedNameLength = after.Length;
                timedNameWriteUtc = after.LastWriteTimeUtc;
                return timedNames;
            }
        }

        /// <summary>
        /// Strict name pass over sections 0 to 430. Unlike Read, any record that does not decode,
        /// is too short, or carries a mismatched id aborts the whole read, and so does a duplicate
        /// id.
        /// </summary>
        private static Dictionary<int, AssistantCatalogEntry> ReadTimedItemCatalog(string path)
        {
            Dictionary<int, AssistantCatalogEntry> names = new Dictionary<int, AssistantCatalogEntry>();
            using (FileStream input = new FileStream(
                path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (BinaryReader reader = new BinaryReader(input, Encoding.UTF8))
            {
                // Only the listed version values are accepted; any other value stops the read
                // before a section is touched.
                uint version = ReadUInt32(reader, input, "版本");
                // 只接受已核對名稱位置的版本；其他版本不猜測記錄版型。
                if (version != 0x3000026E && version != 0x30000270 && version != 0x30000276)
                    throw new InvalidDataException("此 elements.data 版本尚未核對物品名稱表。");
                ReadUInt32(reader, input, "時間戳");
                SkipBlock(reader, input, "原始中繼資料", 32 * 1024 * 1024);
                ReadUInt32(reader, input, "匯出器標記");
                SkipBlock(reader, input, "匯出器名稱", 4 * 1024);
                ReadUInt32(reader, input, "匯出器時間");
                ReadUInt32(reader, input, "硬體標記");
                SkipBlock(reader, input, "硬體資料", 4 * 1024);
                // Unlisted sections are skipped by seeking, but their count, id table and length
                // still must parse and agree.
                for (int section = 0; section <= 430; section++)
                {
                    int count = ReadInt32(reader, input, "名稱表數量");
                    if (count < 0 || count > 200000)
                        throw new InvalidDataException("elements.data 名稱表數量異常。");
                    if (count == 0) continue;
                    uint[] ids = new uint[count]; ushort[] sizes = new ushort[count]; long compressed = 0;
                    for (int i = 0; i < count; i++) { ids[i] = ReadUInt32(reader, input, "名稱表 ID"); sizes[i] = ReadUInt16(reader, input, "壓縮長度"); compressed += sizes[i]; }
                    uint payloadSize = ReadUInt32(reader, input, "名稱表資料長度");
                    if (compressed != payloadSize || payloadSize > input.Length - input.Position)
                        throw new InvalidDataException("elements.data 名稱表資料長度不一致。");
                    // The offset table below decides both which sections are read and where in
                    // each record the name starts.
                    int nameOffset = TimedItemNameOffset(section);
                    if (nameOffset < 0) { input.Position += payloadSize; continue; }
                    byte[] payload = reader.ReadBytes(checked((int)payloadSize));
                    if (payload.Length != payloadSize) throw new EndOfStreamException("elements.data 名稱表不完整。");
                    int cursor = 0;
                    for (int i = 0; i < count; i++)
                    {
                        byte[] record;
                        // The record must reach nameOffset + 64, the full 32-character name field,
                        // and its first four bytes must equal the table id. A record with size 0
                        // fails TryDecompress and so throws here too.
                        if (!TryDecompress(payload, cursor, sizes[i], out record) || record.Length < nameOffset + 64
                            || ids[i] == 0 || ids[i] > int.MaxValue || BitConverter.ToUInt32(record, 0) != ids[i])
                            throw new InvalidDataException("elements.data 物品名稱記錄不完整：段 " + section + "，ID " + ids[i] + "。");
                        cursor += sizes[i];
                        string name = ReadName(record, nameOffset, 32);
                        if (!string.IsNullOrWhiteSpace(name))
                        {
                            AssistantItemKind kind;
                            int targetOffset;
                            // Target supplies only the kind; sections it does not list become
                            // Unknown while still using the offset from TimedItemNameOffset.
                            Target(section, out kind, out targetOffset);
                            int itemId = (int)ids[i];
                            // Records with blank names are left out, and any id seen twice across
                            // sections throws instead of overwriting.
                            if (names.ContainsKey(itemId))
                                throw new InvalidDataException("elements.data 物品 ID 重複：" + itemId + "。");
                            names.Add(itemId, new AssistantCatalogEntry { Name = name, Kind = kind });
                        }
                    }
                }
            }
            return names;
        }

        /// <summary>
        /// Name offset per section for the name-only pass: 12, 8 or 4 bytes, with -1 for sections
        /// that carry no item names and are skipped.
        /// </summary>
        private static int TimedItemNameOffset(int section)
        {
            switch (section)
            {
                case 3: case 6: case 9: case 12: case 15: case 82: case 85: case 88: case 217: case 295: case 340:
                    return 12;
                case 17: case 19: case 21: case 31: case 33: case 35: case 38: case 91: case 120: case 183: case 353:
                    return 8;
                case 22: case 23: case 24: case 25: case 26: case 27: case 28: case 29: case 57: case 73: case 74:
                case 94: case 95: case 97: case 98: case 105: case 106: case 111: case 112: case 113: case 114:
                case 115: case 116: case 117: case 118: case 121: case 122: case 123: case 124: case 129: case 132:
                case 133: case 134: case 139: case 140: case 150: case 153: case 161: case 170: case 181: case 185:
                case 190: case 196: case 197: case 198: case 199: case 200: case 211: case 212: case 235: case 243:
                case 249: case 250: case 260: case 276: case 277: case 287: case 296: case 297: case 302: case 306:
                case 308: case 321: case 327: case 328: case 329: case 330: case 343: case 344: case 346: case 363:
                case 365: case 377: case 378: case 402: case 425: case 430:
                    return 4;
                default:
                    return -1;
            }
        }
    }
}
