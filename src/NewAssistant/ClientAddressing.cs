/*
 * Parses named polygon regions from text and tests points against them, reads a pointer chain in
 * another process's memory to identify the current role, and describes a candidate client process.
 * ClientRegions.Parse builds ClientRegion records, and their Contains method tests only X and Z.
 * ClientRoleIdentity.Read follows the image, game, run and host pointers in turn. IsCurrent
 * re-reads the same chain to confirm nothing has changed since.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.IO.MemoryMappedFiles;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.IO.Compression;
using DragonLauncher;

namespace NewAssistant;

internal sealed record ClientRegion(string Name, int Priority, Vec[] Polygon)
{
    /// <summary>
    /// The bounds are computed once at construction, so an empty Polygon makes Min throw here.
    /// </summary>
    private readonly double minX = Polygon.Min(p => p.X), maxX = Polygon.Max(p => p.X), minZ = Polygon.Min(p => p.Z), maxZ = Polygon.Max(p => p.Z);
    internal bool Contains(Vec point)
    {
        // This is a cheap rejection by bounding box before the per-edge loop.
        if (point.X < minX || point.X > maxX || point.Z < minZ || point.Z > maxZ) return false;
        var inside = false;
        for (int i = 0, j = Polygon.Length - 1; i < Polygon.Length; j = i++)
        {
            var a = Polygon[j]; var b = Polygon[i];
            var edgeX = b.X - a.X; var edgeZ = b.Z - a.Z;
            // A near-zero cross product with the point inside the segment's box means the point
            // lies on this edge, so boundary points count as inside.
            if (Math.Abs((point.X - a.X) * edgeZ - (point.Z - a.Z) * edgeX) < 1e-5 &&
                point.X >= Math.Min(a.X, b.X) && point.X <= Math.Max(a.X, b.X) &&
                point.Z >= Math.Min(a.Z, b.Z) && point.Z <= Math.Max(a.Z, b.Z)) return true;
            // Ray casting toggles parity for each edge crossed by a ray toward +X, and the first
            // test keeps a.Z and b.Z unequal before dividing. For the square (0,0)-(10,10) and
            // point (5,5), only the x=10 edge satisfies 5 < 10, which is one crossing, so the
            // point is inside.
            if ((a.Z > point.Z) != (b.Z > point.Z) && point.X < (b.X - a.X) * (point.Z - a.Z) / (b.Z - a.Z) + a.X) inside = !inside;
        }
        return inside;
    }
}

internal static class ClientRegions
{
    static readonly object gate = new();
    static readonly Dictionary<string, (long Length, DateTime Time, ClientRegion[] Regions)> cache = new(StringComparer.OrdinalIgnoreCase);
    internal static ClientRegion[] Parse(string text)
    {
        // Strips a leading BOM and every // comment to the end of its line, then splits on LF
        // after dropping CR.
        var lines = Regex.Replace(text.TrimStart('\uFEFF'), @"//[^\r\n]*", "").Replace("\r", "").Split('\n');
        var regions = new List<ClientRegion>();
        for (int i = 0; i < lines.Length; i++)
        {
            // A region begins at a line holding only a quoted name.
            var name = Regex.Match(lines[i].Trim(), @"^""([^""]+)""$"); if (!name.Success) continue;
            // The header is the next non-blank line.
            int header = i + 1; while (header < lines.Length && string.IsNullOrWhiteSpace(lines[header])) header++;
            if (header >= lines.Length) continue;
            var parts = lines[header].Split((char[])null!, StringSplitOptions.RemoveEmptyEntries);
            // The header needs 9 to 11 integer fields. Otherwise this name line is skipped without
            // error.
            if (parts.Length is < 9 or > 11 || !parts.All(s => int.TryParse(s, out _))) continue;
            int count = int.Parse(parts[1]), priority = int.Parse(parts[3]);
            if (count < 3 || count > 10_000) throw new InvalidDataException("区域顶点数量无效");
            // Vertices start two lines after the header, so the line right after it is skipped
            // unread.
            var points = new List<Vec>(); int j = header + 2;
            while (points.Count < count)
            {
                if (j >= lines.Length) throw new InvalidDataException("区域多边形不完整");
                string raw = lines[j++].Trim(); if (raw.Length == 0) continue;
                var value = raw.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries);
                if (value.Length != 3) throw new InvalidDataException("区域坐标格式无效");
                // Parsing uses the invariant culture, so "1.5" is read the same way under every
                // locale.
                var point = new Vec(double.Parse(value[0], CultureInfo.InvariantCulture), double.Parse(value[1], CultureInfo.InvariantCulture), double.Parse(value[2], CultureInfo.InvariantCulture));
                if (!point.Valid) throw new InvalidDataException("区域坐标无效"); points.Add(point);
            }
            // Setting i to j - 1 resumes the scan just past the last vertex.
            regions.Add(new ClientRegion(name.Groups[1].Value, priority, points.ToArray())); i = j - 1;
        }
        if (regions.Count == 0) throw new InvalidDataException("未读取到区域多边形");
        return regions.ToArray();
    }

}

internal readonly record struct ClientRoleIdentity(ulong Game, ulong Run, ulong Host, int RoleId)
{
    internal const ulong HostPlayerVtable = 0x15E38C8, RoleIdOffset = 0x958, RoleNameOffset = 0xD68;
    /// <summary>
    /// Returns null when any pointer in the chain is zero or the role id is not positive. It throws
    /// when the host's first qword is not the mapped vtable address, and checked additions throw on
    /// overflow.
    /// </summary>
    internal static ClientRoleIdentity? Read(AssistantProcessMemory memory, ulong image, AssistantClientLayout layout, ClientAddressProfile profile)
    {
        var game = memory.ReadUInt64(checked(image + layout.GlobalPointerRva));
        if (game == 0) return null;
        var run = memory.ReadUInt64(checked(game + (ulong)layout.GameRunOffset));
        if (run == 0) return null;
        var host = memory.ReadUInt64(checked(run + (ulong)layout.HostPlayerOffset));
        if (host == 0) return null;
        if (memory.ReadUInt64(host) != checked(image + profile.Map(HostPlayerVtable))) throw new IOException("角色对象类型不匹配");
        int roleId = memory.ReadInt32(checked(host + RoleIdOffset));
        return roleId > 0 ? new ClientRoleIdentity(game, run, host, roleId) : null;
    }
    internal string ReadName(AssistantProcessMemory memory) => WorldReader.ReadName(memory, checked(Host + RoleNameOffset));
    /// <summary>
    /// The comparisons run in chain order and stop at the first mismatch.
    /// </summary>
    internal bool IsCurrent(AssistantProcessMemory memory, ulong image, AssistantClientLayout layout) =>
        memory.ReadUInt64(checked(image + layout.GlobalPointerRva)) == Game &&
        memory.ReadUInt64(checked(Game + (ulong)layout.GameRunOffset)) == Run &&
        memory.ReadUInt64(checked(Run + (ulong)layout.HostPlayerOffset)) == Host &&
        memory.ReadInt32(checked(Host + RoleIdOffset)) == RoleId;
}

internal sealed record ClientProcessChoice(int Pid, long StartedAt, string ExecutablePath, string Root, int RoleId = 0, string? RoleName = null, bool NotInWorld = false, bool RecordingOnly = false, V1199RoleIdentity? LocalV1199Role = null)
{
    /// <summary>
    /// The start time paired with the path tells apart a later process that reuses the same pid.
    /// </summary>
    internal string Identity => $"{StartedAt}|{ExecutablePath}";
    internal bool CanBind => !RecordingOnly && (LocalV1199Role is not null || !string.IsNullOrEmpty(Root));
    internal bool SameProcess(ClientProcessChoice? other) =>
        other is not null && Pid == other.Pid && string.Equals(Identity, other.Identity, StringComparison.OrdinalIgnoreCase);
    public override string ToString()
    {
        // Checks run in priority order: recording-only first, then a local V1199 role, then
        // unbindable, then the general label.
        if (RecordingOnly) return $"{Pid} · V1199 · 等待角色进图";
        if (LocalV1199Role is { } role) return $"{Pid} · {RoleName ?? role.DisplayName}";
        if (!CanBind) return $"{Pid} · 客户端未适配";
        return $"{Pid} · {RoleName ?? (NotInWorld ? "未进入角色" : "角色名暂不可读")}";
    }
}
