/*
 * Fills in missing skill names by walking a hash table inside the game process's loaded skill
 * library, only after that library's file digest matches one of three accepted values. Resolve
 * finds the module and picks table offsets from the client's address profile. For each unnamed
 * skill it follows a bucket chain to the node keyed by the skill id and reads a UTF-16 name. Every
 * pointer is re-read before the name is stored, and any failure quietly leaves the skill unnamed.
 * IsVerified caches each file's result under a lock, keyed by path, size and write time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace DragonLauncher;

internal static class AssistantReadOnlySkillNames
{
    private const string SupportedDllSha256 = "FB23E2430453EE0C588F5303BA56FF52A65A7B2931285B7AFD70EBE5709723F0";
    private static readonly object Sync = new();
    /// <summary>
    /// Maps a path-size-write-time stamp to whether that file's digest was accepted, so an
    /// unchanged file is hashed only once.
    /// </summary>
    private static readonly Dictionary<string, bool> Verified = new();

    internal static void Resolve(AssistantGameBinding binding, AssistantProcessMemory memory, List<AssistantSkillRuntime> skills)
    {
        try
        {
            ProcessModule? module = null;
            foreach (ProcessModule candidate in binding.Process.Modules)
            {
                if (string.Equals(candidate.ModuleName, "elementskill_64.dll", StringComparison.OrdinalIgnoreCase))
                {
                    module = candidate; break;
                }
            }
            // Without the module or with an unrecognized file, no offsets are trusted and no names
            // are set.
            if (module == null || !IsVerified(module.FileName)) return;

            ulong baseAddress = (ulong)module.BaseAddress.ToInt64();
            ClientAddressProfile profile = ClientAddressProfile.ForPath(binding.Process.MainModule!.FileName);
            bool new10703 = profile.New10703;
            // The profile chooses among three offset pairs for the table and its sentinel, one per
            // client layout.
            ulong map = baseAddress + (ulong)(profile.Primary4678 ? 0xB6BF90L : new10703 ? 0xB5DEE0L : 0xB56540L);
            int sentinel = memory.ReadInt32(baseAddress + (ulong)(profile.Primary4678 ? 0xB6BFC0L : new10703 ? 0xB5DF10L : 0xB56570L));
            // Only a negative sentinel other than -1 lets the walk go on.
            if (sentinel >= 0 || sentinel == -1) return;
            ulong buckets = memory.ReadUInt64(map + 0x10);
            ulong bucketCount = memory.ReadUInt64(map + 0x28);
            // Zero buckets would make the modulo below divide by zero, and the upper bound rejects
            // implausible counts from a bad read.
            if (buckets == 0 || bucketCount == 0 || bucketCount > 100_000) return;

            foreach (AssistantSkillRuntime skill in skills)
            {
                // Skills that already have a name, or lack a positive id, are left alone.
                if (skill.Id <= 0 || !string.IsNullOrWhiteSpace(skill.Name)) continue;
                try
                {
                    // Each slot is an 8-byte pointer chosen by id modulo bucket count; id 1234
                    // with 100 buckets reads slot 34 at buckets + 272.
                    ulong node = memory.ReadUInt64(buckets + ((uint)skill.Id % bucketCount) * 8);
                    HashSet<ulong> visited = new();
                    // The visited set ends the walk on a cycle and caps a chain at 4096 nodes.
                    while (node != 0 && visited.Count < 4096 && visited.Add(node))
                    {
                        byte[] nodeData = memory.ReadBytes(node, 0x20);
                        if (BitConverter.ToInt32(nodeData, 0x18) == skill.Id)
                        {
                            ulong skillData = BitConverter.ToUInt64(nodeData, 0x10);
                            ulong stringData = memory.ReadUInt64(skillData + 0x10);
                            if (skillData == 0 || stringData == 0) break;
                            byte[] textBytes = memory.ReadBytes(stringData, 0x200);
                            int length = 0;
                            while (length + 1 < textBytes.Length && (textBytes[length] != 0 || textBytes[length + 1] != 0)) length += 2;
                            // The scan above steps in 2-byte UTF-16 units to a zero pair; an empty
                            // name or one with no terminator within 512 bytes is dropped.
                            if (length == 0 || length == textBytes.Length) break;
                            string name = Encoding.Unicode.GetString(textBytes, 0, length).Trim();
                            // Re-reading the table, node and string pointers confirms nothing
                            // moved while the name was read; any mismatch discards it.
                            if (memory.ReadUInt64(map + 0x10) != buckets || memory.ReadUInt64(map + 0x28) != bucketCount || memory.ReadInt32(node + 0x18) != skill.Id ||
                                memory.ReadUInt64(node + 0x10) != skillData || memory.ReadUInt64(skillData + 0x10) != stringData || string.IsNullOrWhiteSpace(name)) break;
                            skill.Name = name;
                            break;
                        }
                        // No match, so follow the next-node pointer stored at the start of the
                        // node.
                        node = BitConverter.ToUInt64(nodeData, 0);
                    }
                }
                catch
                {
                }
            }
        }
        catch
        {
        }
    }

    private static bool IsVerified(string path)
    {
        FileInfo file = new(path);
        file.Refresh();
        // Rewriting or replacing the file changes this stamp and forces a fresh hash.
        string stamp = file.FullName + "|" + file.Length + "|" + file.LastWriteTimeUtc.Ticks;
        lock (Sync)
        {
            if (Verified.TryGetValue(stamp, out bool cached)) return cached;
            using FileStream stream = File.OpenRead(path);
            using SHA256 hasher = SHA256.Create();
            // Removing the dashes gives upper-case hex like the constants, which the is pattern
            // below compares case-sensitively.
            string hash = BitConverter.ToString(hasher.ComputeHash(stream)).Replace("-", "");
            bool result = hash is "633C656EC88D03299083972E813CEDFBEFC5775C5B21D3E3D9B2974DFBF406AD" or SupportedDllSha256 or "EBC82827E11B04D7345CF573CEAA733C1D5DAF660DEB4332B90160A1124FCE54";
            Verified[stamp] = result;
            return result;
        }
    }
}
