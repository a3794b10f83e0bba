/*
 * Reads a running game client's memory into Snapshots and, in live mode, turns script actions into
 * request packets that run through an embedded bridge inside the client. LiveAdapter.Read resolves
 * the build layout and reads the host player, the world, via WorldReader, and the bag, then keeps
 * the result in `last`. Execute reuses that result while it is fresh, checks session and policy,
 * has LiveRequests encode the packet, and hands it to AssistantUiInvocation with the code from
 * NativeBridge. ClientRoleDiscovery lists client processes and checks a listed choice again before
 * binding, using ClientRoots and V1199RecordingClient. ClientMapNames parses and caches map names
 * per table file.
 */
using System.Text.RegularExpressions;
using System.Globalization;
namespace NewAssistant;

/// <summary>
/// 只读观察 / 客户端执行: a running game client. Reads go through the build's layout from the build
/// table (an unlisted build is 未适配); the host player is read with the player layout WorldReader
/// uses. In Live mode each action kind is sent as the client request the decoder knows, through the
/// client's send function, tagged with the page's owner; a kind with no known request is Missing.
/// </summary>
internal sealed class LiveAdapter : IGameAdapter
{
    /// <summary>
    /// Offsets into the host player buffer that Read fetches in a single call. That buffer is
    /// HealthFlagsOffset + 4 bytes long, so any field added here must end within it, or
    /// BitConverter throws ArgumentException.
    /// </summary>
    private const int PositionOffset = 0x48, HitPointsOffset = 0x96C, MaxHitPointsOffset = 0x9C8, ProfessionOffset = 0xD78, FactionOffset = 0xCB0,
        HealthFlagsOffset = 0xE00;
    private const uint DeadFlag = 0x80;
    /// <summary>What a read claims: the host player and the bag. WorldReader adds Players when its list is whole; no monster is read.</summary>
    internal static readonly string[] Reads = ["Role", "Name", "Position", "Hp", "Inventory"];
    private readonly StarAccount account;
    private readonly int pid;
    private readonly string root;
    private readonly bool live;
    /// <summary>
    /// Shared with AssistantTaskRuntime.Resolve, the inventory loader and the operation capture.
    /// Read writes the current RoleId into it, and Dispose disposes the Process it holds.
    /// </summary>
    private readonly AssistantGameBinding binding;
    /// <summary>
    /// Owned by this adapter: Begin replaces it, End disposes it and sets it to null.
    /// </summary>
    private AssistantOperationCapture? capture;
    private ClientRoleIdentity? role;
    /// <summary>
    /// Volatile so that a snapshot published by Read on one thread is seen by Execute on another.
    /// </summary>
    private volatile Snapshot? last;

    internal LiveAdapter(StarAccount account, int pid, string root, bool live)
    {
        this.account = account; this.pid = pid; this.root = root; this.live = live;
        binding = new AssistantGameBinding { Process = System.Diagnostics.Process.GetProcessById(pid), ProcessId = pid, GameRoot = root };
        // Resolve is called here with every output discarded. Read and Execute call it again each
        // time for the module, layout and image base.
        AssistantTaskRuntime.Resolve(binding, out _, out _, out _);
    }

    public string Name => live ? "客户端执行" : "只读观察";
    public string Detail => Name + " · PID " + pid;
    public bool IsReplay => false;

    public Snapshot Read()
    {
        AssistantTaskRuntime.Resolve(binding, out var module, out var layout, out var image);
        var profile = ClientAddressProfile.ForPath(module.FileName);
        using var memory = new AssistantProcessMemory(pid);
        // A null identity means no role has entered the world yet. This throws before any field or
        // snapshot is touched.
        var identity = ClientRoleIdentity.Read(memory, image, layout, profile) ?? throw new IOException("角色尚未进入游戏世界");
        role = identity; binding.RoleId = identity.RoleId;
        // A single read covers every field below. For example, a host at 0x1F0A0 with pid 1234
        // gives Session "1234:1F0A0", which Execute compares against action.Session.
        var host = memory.ReadBytes(identity.Host, HealthFlagsOffset + 4);
        var s = new Snapshot
        {
            Connected = true, Pid = pid, RoleId = identity.RoleId, Name = identity.ReadName(memory) ?? "", Session = $"{pid}:{identity.Host:X}",
            Position = new Vec(BitConverter.ToSingle(host, PositionOffset), BitConverter.ToSingle(host, PositionOffset + 4), BitConverter.ToSingle(host, PositionOffset + 8)),
            Hp = BitConverter.ToInt64(host, HitPointsOffset), MaxHp = BitConverter.ToInt64(host, MaxHitPointsOffset),
            Profession = BitConverter.ToInt32(host, ProfessionOffset), Faction = BitConverter.ToInt32(host, FactionOffset),
            Dead = (BitConverter.ToUInt32(host, HealthFlagsOffset) & DeadFlag) != 0, AtMs = Environment.TickCount64,
            Known = [.. Reads]
        };
        // Fills the world part of this same snapshot.
        WorldReader.Add(memory, identity.Run, image, layout, s, root, profile);
        var bag = AssistantLiveInventory.Load(binding);
        s.Items = [.. bag.AllItems.Select(i => new Item { Id = i.Id, Slot = i.Position, Count = i.Count, Name = i.Name })];
        // Published only after the snapshot is complete, so Execute never picks up a half-filled
        // one.
        last = s;
        return s;
    }

    /// <summary>
    /// Only consults the kind list. A supported kind can still come back Missing when Encode
    /// returns null, as PickupAll does when no drops are in reach.
    /// </summary>
    public bool Supports(string kind) => LiveRequests.Knows(kind);

    public ActionResult Execute(GameAction action, CancellationToken token)
    {
        // The checks run in order: cancellation, grant, live mode, snapshot freshness, session,
        // PvE policy, encoding. Nothing is sent unless every one of them passes.
        token.ThrowIfCancellationRequested();
        if (!account.HasGrant) return new(ResultCode.Rejected, "星枢账号未获得有效授权");
        if (!live) return new(ResultCode.Rejected, "只读观察不执行动作");
        // The page's own read loop keeps the snapshot fresh; a stale one is read again.
        var state = last is { } recent && Environment.TickCount64 - recent.AtMs < 1500 ? recent : Read();
        // An empty Session skips this check. Otherwise a different pid or host address rejects the
        // action.
        if (action.Session.Length > 0 && action.Session != state.Session) return new(ResultCode.Rejected, "角色已变化");
        // For NpcOnly actions, any non-null result from PvePolicy.Check is returned as the
        // refusal.
        if (action.NpcOnly && PvePolicy.Check(action, state, false) is { } refused) return refused;
        var packet = LiveRequests.Encode(action.Kind, action.Args, state);
        if (packet is null) return ActionResult.Missing("客户端尚无此操作的请求格式：" + action.Kind);
        AssistantTaskRuntime.Resolve(binding, out _, out var layout, out var image);
        using var memory = new AssistantProcessMemory(pid);
        // Two pointer reads: the global pointer at image + GlobalPointerRva, then the session
        // value at that pointer + GameSessionOffset.
        var session = memory.ReadUInt64(memory.ReadUInt64(image + layout.GlobalPointerRva) + (ulong)layout.GameSessionOffset);
        using var invocation = new AssistantUiInvocation(pid, packet.Length, 1);
        // The argument block is the 8-byte send function address, the 8-byte session, a 4-byte
        // length, then the packet. A 14-byte Event packet gives a 34-byte block. The bridge code
        // is loaded before Run, so a missing resource throws before anything runs.
        invocation.Run([.. BitConverter.GetBytes(image + layout.SendGameDataFunctionRva), .. BitConverter.GetBytes(session), .. BitConverter.GetBytes(packet.Length), .. packet],
            NativeBridge.DispatchCode(), 5);
        // Submitted only means the packet was handed over. No reply from the client is read.
        return new(ResultCode.Submitted, "已提交 " + action.Kind);
    }

    /// <summary>
    /// Read runs first, then the bag is loaded separately for the crafting sample.
    /// </summary>
    internal CraftingSample ReadCrafting() => new(Read(), AssistantLiveInventory.Load(binding), AssistantElementsCatalog.LoadEngraveRecipes(root));

    internal void BeginOperationRecording()
    {
        // Ensures a role has been read once before capture starts. Any earlier capture is disposed
        // before it is replaced.
        if (role is null) Read();
        capture?.Dispose();
        capture = new AssistantOperationCapture(binding);
    }
    internal void PulseOperationRecording() => capture?.Pulse();
    internal void EndOperationRecording() { capture?.Dispose(); capture = null; }
    /// <summary>
    /// Returns an empty array when no recording is active.
    /// </summary>
    internal CapturedClientRequest[] DrainOperationRecording() => capture?.Drain() ?? [];
    public void Dispose() { EndOperationRecording(); binding.Process.Dispose(); }
}

/// <summary>The native bridge (BridgeContract.Resource) that calls the client's send function; it ships as an embedded resource.</summary>
internal static class NativeBridge
{
    /// <summary>
    /// Each call reads a fresh copy of the resource.
    /// </summary>
    internal static byte[] DispatchCode()
    {
        using var stream = typeof(NativeBridge).Assembly.GetManifestResourceStream(BridgeContract.Resource)
            ?? throw new NotSupportedException("缺少游戏内调用桥接资源 " + BridgeContract.Resource + "，动作未发送");
        var code = new byte[stream.Length];
        // ReadExactly throws EndOfStreamException if the stream yields fewer bytes than its
        // Length.
        stream.ReadExactly(code, 0, code.Length);
        return code;
    }
}

/// <summary>
/// The client requests the tree knows, read in reverse from RecordedRequestDecoder: each action kind
/// becomes the packet that decodes back to the same script command.
/// </summary>
internal static class LiveRequests
{
    /// <summary>
    /// Each of these 22 names has a case in Encode's switch. A name added here without a case would
    /// report Supported but Encode as null.
    /// </summary>
    private static readonly HashSet<string> Kinds = new("Select Cast Genie Attack UseItem Pickup PickupAll CloseWindows Equip Hello Purchase ReturnTask AcceptTask AbandonTask CompleteTask TaskReward EnterInstance Repair NpcTeleport Sell Teleport ItemTeleport".Split(' '));

    internal static bool Knows(string kind) => Kinds.Contains(kind);

    internal static byte[]? Encode(string kind, string[] a, Snapshot s)
    {
        // A missing or empty argument gives the fallback, and a non-numeric one throws
        // FormatException. With args ["7"], I(1, 1) is 1.
        int I(int i, int fallback = 0) => a.Length > i && a[i].Length > 0 ? int.Parse(a[i], CultureInfo.InvariantCulture) : fallback;
        // A 2-byte code plus three 4-byte ints, 14 bytes in all, in machine byte order.
        byte[] Event(ushort code, int x, int y, int z) => [.. BitConverter.GetBytes(code), .. BitConverter.GetBytes(x), .. BitConverter.GetBytes(y), .. BitConverter.GetBytes(z)];
        // Code, service id, then a byte-count field equal to 4 per value. Service(6, 3, 4) is
        // 2+4+4+8 = 18 bytes with a count of 8, and Purchase's 12 values give 48.
        byte[] Service(int service, params int[] values) => [.. BitConverter.GetBytes((ushort)37), .. BitConverter.GetBytes(service), .. BitConverter.GetBytes(values.Length * 4), .. values.SelectMany(BitConverter.GetBytes)];
        // The length field counts body bytes: action, step and a 2-byte task id make 4, and a
        // reward byte makes 5. Step and task are truncated to byte and ushort.
        byte[] Task(byte action, int task, int step, byte? reward = null)
            => [.. BitConverter.GetBytes((ushort)49), .. BitConverter.GetBytes(reward is null ? 4 : 5), action, (byte)step, .. BitConverter.GetBytes((ushort)task), .. (reward is { } r ? new[] { r } : [])];
        // Repair appends two bytes after Service(3, x), growing it from 14 to 16 bytes. The helper
        // below then rewrites the count at offset 6 as 16 − 10 = 6. Unknown kinds give null.
        return kind switch
        {
            "Select" => Event(65523, I(0), 0, 0),
            "Cast" => Event(65521, I(0), I(1), 0),
            "Genie" => Event(65526, I(0), I(1), 0),
            "Attack" => Event(65524, I(0), 0, 0),
            "UseItem" => Event(65522, I(0), I(1, 1), -1),
            "Pickup" => Event(65525, I(0), 0, 0),
            "CloseWindows" => Event(65528, 0, 0, 0),
            "Equip" => Event(65527, I(0), I(1), I(2)),
            "PickupAll" => Bulk(s),
            "Hello" => [.. BitConverter.GetBytes((ushort)35), .. BitConverter.GetBytes(I(0))],
            "Purchase" => Service(1, [.. new int[8], 1, I(0), I(1), I(2)]),
            "ReturnTask" => Service(6, I(0), I(1)),
            "AcceptTask" => Service(7, I(0), I(1), I(2), I(3)),
            "Repair" => Fix([.. Service(3, I(0)), (byte)I(1), (byte)I(2)], 6),
            "NpcTeleport" => Service(4, I(0)),
            "Sell" => Service(2, [1, I(0), I(2), I(1), I(3)]),
            "AbandonTask" => Task(2, I(0), I(1)),
            "CompleteTask" => Task(1, I(0), I(1)),
            "TaskReward" => Task(18, I(0), I(1), (byte)I(2)),
            "EnterInstance" => [.. BitConverter.GetBytes((ushort)86), .. BitConverter.GetBytes(I(0)), .. BitConverter.GetBytes(I(1))],
            "Teleport" => Item(14351, I(0)),
            "ItemTeleport" => Item(I(0), I(1)),
            _ => null
        };
    }

    /// <summary>Sets the payload length field (at 6) after bytes were added past the service's ints.</summary>
    private static byte[] Fix(byte[] packet, int at) { BitConverter.GetBytes(packet.Length - 10).CopyTo(packet, at); return packet; }

    /// <summary>
    /// Code, three zero bytes, then 1, item and argument as ints: 17 bytes.
    /// </summary>
    private static byte[] Item(int item, int argument) => [.. BitConverter.GetBytes((ushort)109), 0, 0, 0, .. BitConverter.GetBytes(1), .. BitConverter.GetBytes(item), .. BitConverter.GetBytes(argument)];

    /// <summary>One-key pickup lists the drops within reach: each an id and its template.</summary>
    private static byte[]? Bulk(Snapshot s)
    {
        // Only live drops within distance 10 of the player are listed, at most 255 of them, and
        // the count is written as a 4-byte int.
        var drops = s.Entities.Where(e => e.Kind == "掉落" && !e.Dead && e.Position.Distance(s.Position) <= 10).Take(255).ToList();
        // With no drops in reach, Execute reports Missing instead of sending an empty list.
        if (drops.Count == 0) return null;
        return [.. BitConverter.GetBytes((ushort)184), .. BitConverter.GetBytes(drops.Count), .. drops.SelectMany(d => BitConverter.GetBytes(d.Id).Concat(BitConverter.GetBytes(d.TemplateId)))];
    }
}

/// <summary>Lists the running game clients with their role, and checks a choice again before binding.</summary>
internal static class ClientRoleDiscovery
{
    /// <summary>
    /// GetProcessesByName takes names without the extension.
    /// </summary>
    internal static readonly string[] ProcessNames = ["elementclient", "elementclient_64"];

    internal static ClientProcessChoice[] List()
    {
        // Shared across every process in one listing, so each executable path is checked against
        // the build table once.
        var images = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        var choices = new List<ClientProcessChoice>();
        // Every process object is disposed, and one that exits or denies access while being
        // described is skipped.
        foreach (var name in ProcessNames)
            foreach (var process in System.Diagnostics.Process.GetProcessesByName(name))
                using (process)
                    try { choices.Add(Describe(process, images)); }
                    catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception or IOException) { }
        return [.. choices.OrderBy(choice => choice.Pid)];
    }

    private static ClientProcessChoice Describe(System.Diagnostics.Process process, Dictionary<string, bool> images)
    {
        var path = process.MainModule?.FileName ?? throw new InvalidOperationException("无法读取客户端路径");
        // Start time as UTC ticks. Together with the pid, it identifies the process when the
        // choice is verified later.
        var started = process.StartTime.ToUniversalTime().Ticks;
        // The V1199 path has three outcomes. A role read through its adapter gives a bindable
        // choice. NotSupportedException gives a plain choice. IO or state errors, or role id 0,
        // give RecordingOnly.
        if (V1199RecordingClient.FindPath(process, images) is not null)
        {
            var probe = new V1199RoleIdentity(process.Id, started, path, 0, "");
            try
            {
                using var client = V1199RoleAdapter.Connect(probe);
                var sample = client.Read();
                if (sample.RoleId > 0)
                    return new(process.Id, started, path, "", sample.RoleId, sample.Name, LocalV1199Role: probe with { RoleId = sample.RoleId, Name = sample.Name });
            }
            catch (NotSupportedException) { return new(process.Id, started, path, ""); }
            catch (Exception ex) when (ex is IOException or InvalidOperationException) { }
            return new(process.Id, started, path, "", RecordingOnly: true);
        }
        // May be "" when no element folder is found. The root is stored as it is.
        var root = ClientRoots.FromExecutable(path);
        ClientAddressProfile profile;
        AssistantClientLayout layout;
        // An unsupported build gives a plain choice with no role and no root.
        try { layout = AssistantClientLayoutResolver.Load(path); profile = ClientAddressProfile.ForPath(path); }
        catch (NotSupportedException) { return new(process.Id, started, path, ""); }
        var image = (ulong)process.MainModule!.BaseAddress.ToInt64();
        using var memory = new AssistantProcessMemory(process.Id);
        var role = ClientRoleIdentity.Read(memory, image, layout, profile);
        // No role in memory gives a NotInWorld choice instead of throwing.
        return role is { } found
            ? new(process.Id, started, path, root, found.RoleId, found.ReadName(memory))
            : new(process.Id, started, path, root, NotInWorld: true);
    }

    /// <summary>Throws when the chosen process or its role is no longer the one that was listed.</summary>
    internal static void VerifySelectedRole(ClientProcessChoice choice, Func<bool> authorized)
    {
        // Authorization is checked before the process is looked up.
        if (!authorized()) throw new InvalidOperationException("星枢账号未获得有效授权");
        System.Diagnostics.Process process;
        // GetProcessById throws ArgumentException when no process has that id.
        try { process = System.Diagnostics.Process.GetProcessById(choice.Pid); }
        catch (ArgumentException) { throw new IOException("客户端已关闭，请重新刷新角色。"); }
        using (process)
        {
            // A reused pid is caught here, because the start ticks or the executable path differ.
            if (process.StartTime.ToUniversalTime().Ticks != choice.StartedAt
                || !string.Equals(process.MainModule?.FileName, choice.ExecutablePath, StringComparison.OrdinalIgnoreCase))
                throw new IOException("客户端已变更，请重新刷新角色。");
            // V1199 choices are confirmed through their own adapter, by role id only.
            if (choice.LocalV1199Role is { } role)
            {
                using var client = V1199RoleAdapter.Connect(role);
                if (client.Read().RoleId != role.RoleId) throw new IOException("所选角色已变化，请重新刷新角色。");
                return;
            }
            // Uses a fresh cache, so the build is looked up again for this check.
            var now = Describe(process, new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase));
            if (now.RoleId != choice.RoleId || !now.CanBind) throw new IOException("所选角色已变化，请重新刷新角色。");
        }
    }
}

/// <summary>
/// With element/client.exe, the root is element's parent. With client.exe in a folder that holds
/// element/, the root is that folder.
/// </summary>
internal static class ClientRoots
{
    /// <summary>The game root holds element/: the exe sits in element/ itself or beside it. "" when neither.</summary>
    internal static string FromExecutable(string path)
    {
        var folder = Path.GetDirectoryName(Path.GetFullPath(path)) ?? "";
        if (string.Equals(Path.GetFileName(folder), "element", StringComparison.OrdinalIgnoreCase))
            return Directory.GetParent(folder)?.FullName ?? "";
        return Directory.Exists(Path.Combine(folder, "element")) ? folder : "";
    }
}

/// <summary>Tells V1199 clients apart: builds the table marks V1199, checked once per image file.</summary>
internal static class V1199RecordingClient
{
    /// <summary>
    /// Results are cached per path with the comparer the caller gave. A build missing from the
    /// table counts as not V1199.
    /// </summary>
    internal static string? FindPath(System.Diagnostics.Process process, Dictionary<string, bool> images)
    {
        var path = process.MainModule?.FileName;
        if (string.IsNullOrEmpty(path)) return null;
        if (!images.TryGetValue(path!, out var v1199))
            images[path!] = v1199 = AssistantClientBuilds.Find(AssistantClientBuilds.HashFile(path!))?.V1199 == true;
        return v1199 ? path : null;
    }
}

/// <summary>The older archive (version 2.0.2) that V1199 clients ship; its layout has not been checked, so nothing is read from it.</summary>
internal static class V1199MapNames
{
    /// <summary>
    /// Always throws, so nothing is returned for any archive.
    /// </summary>
    internal static byte[] ReadEntry(string archive, string wanted)
        => throw new InvalidDataException("V1199 PCK 2.0.2 地图表尚未适配：" + Path.GetFileName(archive));
}

internal static partial class ClientMapNames
{
    /// <summary>
    /// The name of map id from the client's instance table (configs/instance.txt, loose or inside
    /// configs.pck): each entry is a line with the id and two quoted texts, its folder and its
    /// name. Tables are cached by file length and time; "" when the id is not listed.
    /// </summary>
    internal static string FindElement(string element, int id)
    {
        var loose = Path.Combine(element, "configs/instance.txt");
        // A loose table takes precedence over the archive.
        var archive = File.Exists(loose) ? loose : Path.Combine(element, "configs.pck");
        var info = new FileInfo(archive);
        if (!info.Exists) return "";
        // A cached table is used only while the file's length and write time are unchanged.
        // Parsing happens outside the lock, so concurrent callers may each parse, and the last
        // store wins.
        lock (gate)
            if (cache.TryGetValue(archive, out var hit) && hit.length == info.Length && hit.modified == info.LastWriteTimeUtc)
                return hit.names.GetValueOrDefault(id) ?? "";
        var text = Decode(archive == loose ? ReadLoose(loose) : ReadEntry(archive, "configs/instance.txt"));
        var names = new Dictionary<int, string>();
        var folderNames = new Dictionary<int, string>();
        // A line such as `12 "a01" "Town"` gives id 12, folder a01, name Town.
        foreach (Match line in Regex.Matches(text, "(?m)^\\s*(?<id>[0-9]+)\\s+\"(?<folder>[^\"\\r\\n]*)\"\\s+\"(?<name>[^\"\\r\\n]*)\""))
            if (int.TryParse(line.Groups["id"].Value, out var entry) && entry > 0 && !names.ContainsKey(entry))
            { names[entry] = line.Groups["name"].Value.Trim(); folderNames[entry] = line.Groups["folder"].Value.Trim(); }
        // A table with no matching lines is not cached, so the next call parses it again.
        if (names.Count == 0) throw new InvalidDataException("地图表格式未核对");
        // Folder names are stored per archive alongside the names.
        lock (gate) { cache[archive] = (info.Length, info.LastWriteTimeUtc, names); folders[archive] = folderNames; }
        return names.GetValueOrDefault(id) ?? "";
    }
}
