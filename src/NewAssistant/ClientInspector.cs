using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using DragonLauncher;
namespace NewAssistant;
public static class ClientInspector
{
    public static object InspectData(string root)
    {
        var items = AssistantElementsCatalog.LoadTimedItemCatalog(root);
        var monsters = AssistantElementsCatalog.LoadMonsterNames(root);
        var maintenance = AssistantElementsCatalog.LoadMaintenance(root);
        var timedPath = AssistantElementsCatalog.ResolveTimedElementsPath(root);
        using var record = File.OpenRead(timedPath);
        using var reader = new BinaryReader(record);
        var initial = reader.ReadUInt32();
        return new
        {
            root, path = timedPath, version = $"{initial:X8}",
            items = items.Count, monsters = monsters.Count,
            npcs = maintenance.NpcNames.Count,
            itemExamples = items.Take(6).Select(item => new
            { item.Key, item.Value.Name }),
            monsterExamples = monsters.Take(6), offlineOnly = true
        };
    }
    public static object Inspect(string path)
    {
        path = Path.GetFullPath(path);
        var bytes = File.ReadAllBytes(path);
        var image = new AssistantPeImage(bytes);
        var layout = AssistantClientLayoutResolver.Load(path);
        var required = typeof(AssistantClientLayout).GetFields(
            BindingFlags.Instance | BindingFlags.NonPublic)
            .ToDictionary(f => f.Name, f => Convert.ToInt64(f.GetValue(layout)));
        var guardPass = true;
        string guardError = "";
        try { typeof(AssistantPeriodicNative).GetMethod("ValidateGuards",
                BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [bytes, image]); }
        catch (Exception ex) { guardPass = false; guardError = ex.InnerException?.Message ?? ex.Message; }
        var root = ClientRoots.FromExecutable(path);
        var skill = Path.Combine(Path.GetDirectoryName(path)!, "elementskill_64.dll");
        var clientHash = Convert.ToHexString(SHA256.HashData(bytes));
        var knownClient = AssistantClientCompatibility.IsSupportedHash(clientHash);
        var profile = knownClient ? ClientAddressProfile.ForHash(clientHash) : null;
        var skillHash = File.Exists(skill)
            ? Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(skill))) : "missing";
        return new
        {
            path, root, bits = 64, size = bytes.Length, sha256 = clientHash,
            resolvedFields = required, guardPass, guardError,
            skillSha256 = skillHash, skillPass = profile is not null && profile.SkillHash == skillHash,
            whitelisted = knownClient, profile = profile?.Name ?? "未适配", liveGameActionsVerified = false
        };
    }
}
internal static partial class ClientMapNames
{
    private static readonly object gate = new();
    private static readonly Dictionary<string, (long length, DateTime modified,
        Dictionary<int, string> names)> cache = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, Dictionary<int, string>> folders =
        new(StringComparer.OrdinalIgnoreCase);
    internal static string Find(string root, int id) =>
        FindElement(Path.Combine(root, "element"), id);
    internal static string Folder(string root, int id)
    {
        var element = Path.Combine(root, "element");
        if (string.IsNullOrEmpty(FindElement(element, id))) return "";
        var loose = Path.Combine(element, "configs/instance.txt");
        var archive = File.Exists(loose) ? loose : Path.Combine(element, "configs.pck");
        lock (gate) return folders.GetValueOrDefault(archive)?.GetValueOrDefault(id) ?? "";
    }
    internal static string Decode(byte[] raw) =>
        (raw.Length >= 2 && raw[0] == 0xff && raw[1] == 0xfe
            ? Encoding.Unicode : Encoding.GetEncoding(936)).GetString(raw).TrimStart('\uFEFF');
    private static byte[] ReadLoose(string path)
    {
        using var input = Open(path);
        if (input.Length > 2_097_152) throw new InvalidDataException("地图表过大");
        var result = new byte[(int)input.Length];
        input.ReadExactly(result);
        return result;
    }
    private static FileStream Open(string path) => new(path, FileMode.Open,
        FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
    internal static byte[] ReadEntry(string archive, string wanted)
    {
        using var package = Open(archive);
        if (package.Length < 292) throw new InvalidDataException("PCK头不完整");
        Span<byte> prefix = stackalloc byte[12];
        package.ReadExactly(prefix);
        if (BitConverter.ToUInt32(prefix) != 0x4dca23ef)
            throw new InvalidDataException("PCK头无效");
        _ = BitConverter.ToUInt32(prefix[4..]);
        package.Position = package.Length - 4;
        Span<byte> suffixBytes = stackalloc byte[4];
        package.ReadExactly(suffixBytes);
        if (BitConverter.ToUInt32(suffixBytes) == 0x00020002)
            return V1199MapNames.ReadEntry(archive, wanted.Replace('/', '\\'));
        var logical = checked((long)BitConverter.ToUInt64(prefix[4..]));
        if (logical < 300) throw new InvalidDataException("PCK长度无效");
        var volumes = new List<FileStream> { package };
        byte[] Read(long position, int count)
        {
            if (position < 0 || count < 0 || position > logical - count)
                throw new InvalidDataException("PCK越界");
            var result = new byte[count]; var copied = 0; var logicalPosition = 0L;
            foreach (var stream in volumes)
            {
                var end = logicalPosition + stream.Length;
                if (position < end && copied < count)
                {
                    stream.Position = position - logicalPosition;
                    var n = (int)Math.Min(count - copied, end - position);
                    stream.ReadExactly(result.AsSpan(copied, n));
                    copied += n; position += n;
                }
                logicalPosition = end;
            }
            if (copied != count) throw new EndOfStreamException();
            return result;
        }
        try
        {
            var length = package.Length;
            for (var index = 0; length < logical && index < 128; index++)
            {
                var stream = Open(Path.ChangeExtension(archive,
                    index == 0 ? ".pkx" : ".pkx" + index));
                volumes.Add(stream); length = checked(length + stream.Length);
            }
            if (length < logical) throw new InvalidDataException("PCK缺少分卷");
            var suffix = Read(logical - 288, 288);
            if (BitConverter.ToUInt32(suffix, 0) != 0xfdfdfeee ||
                BitConverter.ToUInt32(suffix, 4) != 0x00020003 ||
                BitConverter.ToUInt32(suffix, 284) != 0x00020003)
                throw new InvalidDataException("PCK版本未支持");
            var entryPosition = checked((long)(BitConverter.ToUInt64(suffix, 8) ^
                0xffffffffa8937462UL));
            var count = BitConverter.ToUInt32(suffix, 280);
            if (count > 1_000_000) throw new InvalidDataException("PCK索引过大");
            for (var i = 0u; i < count; i++)
            {
                var size = Read(entryPosition, 8);
                var entryLength = BitConverter.ToUInt32(size, 0) ^ 0xa8937462;
                if (entryLength != (BitConverter.ToUInt32(size, 4) ^ 0xa8937462 ^ 0x59374231) ||
                    entryLength < 6 || entryLength > 4096)
                    throw new InvalidDataException("PCK索引无效");
                var record = Inflate(Read(entryPosition + 8, (int)entryLength), 512);
                entryPosition += 8 + entryLength;
                if (record.Length is not 284 and not 288)
                    throw new InvalidDataException("PCK记录长度无效");
                var nul = Array.IndexOf(record, (byte)0, 0, 260);
                var path = nul > 0 ? Encoding.GetEncoding(936).GetString(record, 0, nul) : "";
                if (nul <= 0 ||
                    !path.Replace('\\', '/').Equals(wanted, StringComparison.OrdinalIgnoreCase))
                    continue;
                var offset = checked((long)BitConverter.ToUInt64(record, 264));
                var decoded = BitConverter.ToUInt32(record, 272);
                var encoded = BitConverter.ToUInt32(record, 276);
                if (decoded > 2_097_152 || encoded > decoded)
                    throw new InvalidDataException("PCK地图条目过大");
                var stored = Read(offset, (int)encoded);
                var data = decoded == encoded ? stored : Inflate(stored, (int)decoded);
                if (data.LongLength != decoded) throw new InvalidDataException("PCK地图条目不完整");
                return data;
            }
            throw new InvalidDataException("PCK中没有地图表");
        }
        finally
        {
            foreach (var item in volumes.Skip(1)) item.Dispose();
        }
    }
    private static byte[] Inflate(byte[] input, int limit)
    {
        using var source = new MemoryStream(input);
        using var zip = new System.IO.Compression.ZLibStream(source,
            System.IO.Compression.CompressionMode.Decompress);
        using var output = new MemoryStream();
        var buffer = new byte[4096]; int n;
        while ((n = zip.Read(buffer)) > 0)
        {
            if (output.Length + n > limit) throw new InvalidDataException("PCK解压长度超出范围");
            output.Write(buffer, 0, n);
        }
        return output.ToArray();
    }
}
