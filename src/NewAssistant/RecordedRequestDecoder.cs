using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace NewAssistant;

internal sealed class RecordingKeyboardInput : IDisposable
{
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterRawInputDevices(Device[] devices, uint count, uint size);
    [DllImport("user32.dll")] private static extern uint GetRawInputData(IntPtr input, uint command, byte[] data, ref uint size, uint header);
    [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int key);
    internal bool Registered { get; private set; }
    private readonly KeyboardGestureAssembler assembler = new(); private readonly List<RecordedKeyGesture> queue = new();
    internal void Attach(IntPtr window)
    {
        // Attaching again first drops the old registration.
        if (Registered)
            Dispose();
        if (window == IntPtr.Zero)
            return;
        // Usage page 1 with usage 6 is the keyboard. Flag 0x100 (input sink) keeps input coming
        // while the window is in the background.
        var device = new Device { Page = 1, Usage = 6, Flags = 0x100, Window = window };
        Registered = RegisterRawInputDevices(new[] { device }, 1, (uint)Marshal.SizeOf<Device>());
    }
    internal void Observe(IntPtr raw, bool allowed, FightHotkeySettings fight, bool fighting)
    {
        // The partial gesture is reset so a key sequence cannot span a disallowed period.
        if (!allowed)
        {
            assembler.Reset();
            return;
        }
        uint size = 40;
        var data = new byte[40];
        // The 24-byte header size is the 64-bit RAWINPUTHEADER. Fewer than 40 bytes means there is
        // no full keyboard record, and type 1 is keyboard input.
        if (GetRawInputData(raw, 0x10000003, data, ref size, 24) < 40 || BitConverter.ToInt32(data) != 1)
            return;
        // Bytes 24 to 39 hold RAWKEYBOARD. The virtual-key code sits at offset 30 and the flags at
        // offset 26.
        var keyCode = BitConverter.ToUInt16(data, 30);
        bool released = (BitConverter.ToUInt16(data, 26) & 1) != 0;
        // Modifier bits are Alt=1, Ctrl=2, Shift=4, read from the live key state. Ctrl+Shift gives
        // 6.
        int modifiers = ((GetAsyncKeyState(17) & 0x8000) != 0 ? 2 : 0) | ((GetAsyncKeyState(18) & 0x8000) != 0 ? 1 : 0) | ((GetAsyncKeyState(16) & 0x8000) != 0 ? 4 : 0);
        var completed = assembler.Feed(keyCode, released, Environment.TickCount64, modifiers);
        if (completed == null)
            return;
        // At 1024 queued gestures, new ones are dropped until Drain.
        if (queue.Count < 1024)
            queue.Add(completed with { FightShortcut = keyCode == fight.KeyCode && completed.Modifiers == fight.Modifiers, DuringFight = fighting });
    }
    internal RecordedKeyGesture[] Drain(long before)
    {
        // Both steps use the same cutoff, so what is returned is exactly what is removed.
        var keys = queue.Where(k => k.At <= before).ToArray();
        queue.RemoveAll(k => k.At <= before);
        return keys;
    }
    internal void Clear()
    {
        assembler.Reset();
        queue.Clear();
    }
    public void Dispose()
    {
        if (Registered)
        {
            // Flag 0x1 removes the registration, and removal takes no target window.
            var device = new Device { Page = 1, Usage = 6, Flags = 0x1 };
            RegisterRawInputDevices(new[] { device }, 1, (uint)Marshal.SizeOf<Device>());
            Registered = false;
        }
        Clear();
    }
    private struct Device { internal ushort Page, Usage; internal uint Flags; internal IntPtr Window; }
}

// A keyboard-initiated UI action may already be represented by its packet.
internal static class RecordedKeyboardSemantics
{
    internal static bool NativeRepresents(RecordedKeyGesture key, IEnumerable<CapturedClientRequest> history)
    {
        // Keys pressed during a fight are never treated as covered by a packet.
        if (key.DuringFight)
            return false;
        bool escape = key.Modifiers == 0 && key.Key == 27;
        // A packet counts when it lands from 50 ms before the key to 350 ms after it. A bare
        // Escape (key 27) matches only packet 65528, which decodes as closing extra windows.
        return history.Any(o => o.Packet.Length >= 2 && o.At >= key.At - 50 && o.At <= key.At + 350
            && (!escape || BitConverter.ToUInt16(o.Packet) == 65528));
    }
}

internal sealed record DecodedRecordedRequest(string Script, string PendingReason = "")
{
    /// <summary>
    /// A script may hold several commands on separate lines.
    /// </summary>
    internal bool Ready => !string.IsNullOrEmpty(Script);
}

internal static class RecordedRequestDecoder
{
    internal static DecodedRecordedRequest Decode(byte[] packet, Snapshot observed)
    {
        if (packet == null || packet.Length < 2)
            return Pending("操作请求不完整");
        ushort code = BitConverter.ToUInt16(packet);

        // Extended decoding runs first. Its null means "not handled", and the packet then falls
        // through to the branches below.
        var extended = Extended(packet, observed);
        if (extended != null)
            return extended;
        if (code >= 65521 && code <= 65528)
        {
            // Length 14 is the 2-byte code plus three int32 fields a, b and c.
            if (packet.Length != 14)
                return Pending("操作事件长度不符");
            int a = BitConverter.ToInt32(packet, 2);
            int b = BitConverter.ToInt32(packet, 6);
            int c = BitConverter.ToInt32(packet, 10);
            if (code == 65528)
                return new DecodedRecordedRequest("关闭多余窗口");
            if (code == 65525)
                return new DecodedRecordedRequest("普通拾取/1");
            if (code == 65527)
            {
                if (a <= 0 || b < 0 || b > 31 || c < 0 || c > 255)
                    return Pending("穿装备目标槽位无效");
                return new DecodedRecordedRequest($"穿装备/{a}/{b}/{c}");
            }
            // The script is empty with no reason, so Ready is false and nothing is reported as
            // pending.
            if (code == 65522 && a == 59412)
                return new DecodedRecordedRequest("");
            if (code == 65522)
            {
                // A plain use needs a negative c. A count of 1 is left out: a=100, b=3 gives
                // "使用物品/100/3".
                if (a <= 0 || b <= 0 || c >= 0)
                    return Pending("指定装备槽用物尚需核对");
                return new DecodedRecordedRequest("使用物品/" + a + (b == 1 ? "" : "/" + b));
            }
            if ((code == 65521 || code == 65526))
            {
                string cast = code == 65526 ? "使用精灵技能" : "使用技能";
                if (a <= 0) return Pending("技能ID无效");
                // A cast is on self when the target is the role, or when no target was sent or
                // selected and the skill has type 2.
                if (b == observed.RoleId || ((b == 0 || b == -1) && observed.TargetId == 0 && SkillCatalog.Definition(a)?.Type == 2))
                    return new DecodedRecordedRequest($"{cast}/{a}/自身");
                // Target 0 or -1 means the cast used the target that was selected at the time.
                int recordedTarget = b == 0 || b == -1 ? observed.TargetId : b;
                string targetRef = EntityReference(observed, recordedTarget, "怪物");
                if (targetRef != null)
                    return new DecodedRecordedRequest($"选中目标/{targetRef}\n{cast}/{a}/目标");
                return Pending("技能目标未核对为可重选怪物");
            }
            if (code == 65523 && a == 0)
                return new DecodedRecordedRequest("取消选中");
            // A null kind lets a select match either a monster or an NPC.
            string expected = code == 65525 ? "掉落" : code == 65524 ? "怪物" : null;
            string targetReference = EntityReference(observed, a, expected);
            if (targetReference != null)
                return new DecodedRecordedRequest((code == 65525 ? "拾取物品/" : code == 65524 ? "使用普攻/" : "选中目标/") + targetReference);
            return Pending("目标未读取为可保存的NPC、怪物或掉落");
        }
        if (code == 184)
        {
            if (packet.Length < 6) return Pending("批量拾取请求不完整");
            int n = BitConverter.ToInt32(packet, 2);
            // The layout is 6 + n*8 bytes, so n=3 needs 30 bytes. Replay always uses a single
            // one-key pickup.
            if (n < 1 || n > 255 || packet.Length != 6 + n * 8) return Pending("批量拾取请求长度不符");
            return new DecodedRecordedRequest("一键拾取/1");
        }
        if (code == 35)
        {
            if (packet.Length != 6) return Pending("NPC交谈请求长度不符");
            int id = BitConverter.ToInt32(packet, 2);
            Entity npc = observed.Entities.FirstOrDefault(e => e.Id == id && e.Kind == "NPC");
            if (npc == null) return Pending("交谈NPC尚未取得稳定的名称或模板ID");
            string reference;
            try { reference = npc.TemplateId > 0 ? npc.TemplateId.ToString() : Literal(npc.Name); }
            catch (InvalidDataException) { return Pending("NPC名称需要稳定模板ID才能重播"); }
            return new DecodedRecordedRequest("对话NPC/" + reference);
        }
        if (code == 37)
        {
            // The int32 at offset 6 is the payload length after the 10-byte head. A 26-byte packet
            // carries 16.
            if (packet.Length < 10 || BitConverter.ToInt32(packet, 6) != packet.Length - 10)
                return Pending("NPC服务请求长度不符");
            int service = BitConverter.ToInt32(packet, 2);
            if (service == 7 && packet.Length == 26)
            {
                int questId = BitConverter.ToInt32(packet, 10);
                if (questId <= 0) return Pending("接任务ID无效");
                return new DecodedRecordedRequest("接任务/" + questId);
            }
            if (service == 6 && packet.Length == 18)
            {
                int questId = BitConverter.ToInt32(packet, 10);
                int reward = BitConverter.ToInt32(packet, 14);
                if (questId <= 0 || reward < 0) return Pending("交任务ID或奖励选项无效");
                return new DecodedRecordedRequest($"交任务/{questId}/{reward}");
            }
            if (service == 1 && packet.Length == 58 && BitConverter.ToInt32(packet, 42) == 1)
            {
                int template = BitConverter.ToInt32(packet, 46);
                int sourcePackage = BitConverter.ToInt32(packet, 50);
                int count = BitConverter.ToInt32(packet, 54);
                if (template <= 0 || sourcePackage < 0 || sourcePackage >= 256 || count <= 0)
                    return Pending("商店物品参数无效");
                return new DecodedRecordedRequest($"购买物品/{template}/{sourcePackage}/{count}");
            }
            return Pending("尚未解码的NPC服务类型：" + service);
        }
        if (code == 109)
        {
            // Only the 17-byte form is accepted: byte 2 is 0, the int32 at 5 is 1, the item is at
            // 9 and its argument at 13.
            if (packet.Length != 17 || packet[2] != 0 || BitConverter.ToInt32(packet, 5) != 1)
                return Pending("带参数道具请求格式尚未核对");
            int item = BitConverter.ToInt32(packet, 9);
            int arg = BitConverter.ToInt32(packet, 13);
            if (item == 14351 && arg > 0) return new DecodedRecordedRequest("传送至/" + arg);
            if (item == 59412 && arg > 0) return new DecodedRecordedRequest($"道具传送/{item}/{arg}");
            return Pending($"待适配的带参数道具：{item}，参数：{arg}");
        }
        return Pending("尚未解码的客户端操作：" + code);
    }

    private static DecodedRecordedRequest Pending(string why) => new(string.Empty, why);
    private static string EntityReference(Snapshot observed, int id, string kind)
    {
        var e = observed.Entities.FirstOrDefault(e => e.Id == id && (kind == null ? e.Kind is "怪物" or "NPC" : e.Kind == kind));
        if (e == null) return null;
        // A template ID is preferred. A name that cannot become a literal makes the entity
        // unusable.
        try { return e.TemplateId > 0 ? e.TemplateId.ToString() : Literal(e.Name); } catch (InvalidDataException) { return null; }
    }
    private static string Literal(string text)
    {
        // A right newline starts another command. Unicode line separators receive the same care.
        if (string.IsNullOrWhiteSpace(text) || text.Any(c => char.IsControl(c) || c == '#' || c == '<' || c == '>' || c == '[' || c == ']' || c == '\u2028' || c == '\u2029'))
            throw new InvalidDataException("NPC名称不能转成单条脚本指令");
        // Quotes are escaped and the name is bracketed, so A"B becomes "[A\"B]".
        return "\"[" + text.Replace("\"", "\\\"") + "]\"";
    }
    private static DecodedRecordedRequest Extended(byte[] p, Snapshot s)
    {
        int k = BitConverter.ToUInt16(p);
        int int32(int at) => BitConverter.ToInt32(p, at);
        if (k == 6)
        {
            if (p.Length != 10) return Pending("拾取请求长度无效");
            return new DecodedRecordedRequest("普通拾取/1");
        }
        if (k == 17)
        {
            // p[2] is the bag slot and p[3] the equipment slot (0-31). The item ID comes from the
            // snapshot taken before equipping.
            if (p.Length != 4 || p[3] > 31) return Pending("穿装备请求格式尚未核对");
            var item = s.Items.FirstOrDefault(i => i.Slot == p[2] && i.Id > 0);
            return item != null ? new($"穿装备/{item.Id}/{p[3]}/{p[2]}") : Pending("未取得穿戴前背包物品");
        }
        if (k == 86)
        {
            if (p.Length != 10 || int32(2) < 0 || int32(6) <= 0) return Pending("副本入口格式尚未核对");
            return new($"进副本/{int32(2)}/{int32(6)}");
        }
        if (k == 186)
        {
            if (p.Length != 2) return Pending("远程修理格式不符");
            return new("背包修理");
        }
        if (k == 49)
        {
            // The int32 at offset 2 must equal the length minus 6. The action is byte 6, the step
            // byte 7 and the task ID the ushort at 8.
            if (p.Length >= 10 && int32(2) == p.Length - 6 && BitConverter.ToUInt16(p, 8) > 0)
            {
                int task = BitConverter.ToUInt16(p, 8);
                int step = p[7];
                if (p.Length == 10 && p[6] == 2) return new($"放弃任务/{task}/{step}");
                if (p.Length == 10 && p[6] == 1) return new($"直接完成任务/{task}/{step}");
                if (p.Length == 11 && p[6] == 18) return new($"选择任务奖励/{task}/{step}/{p[10]}");
            }
            // An unmatched task notice stays pending so it never replaces accepting or handing in
            // a quest.
            return Pending("未适配的任务通知，不代替接交任务执行");
        }
        if (k != 37) return null;
        if (p.Length < 10 || int32(6) != p.Length - 10) return Pending("NPC服务请求长度不符");
        int service = int32(2);
        if (service == 7)
        {
            // Other lengths fall back to Decode's own service handling.
            if (p.Length != 26) return null;
            if (int32(10) <= 0 || int32(14) < 0 || int32(18) < 0 || int32(22) < 0) return Pending("任务参数无效");
            // The three extra fields are written only when any is non-zero. Quest 501 with 0/0/0
            // gives "接任务/501".
            return new("接任务/" + int32(10) + (int32(14) == 0 && int32(18) == 0 && int32(22) == 0 ? "" : $"/{int32(14)}/{int32(18)}/{int32(22)}"));
        }
        if (service == 1)
        {
            if (p.Length < 58) return Pending("购买请求不完整");
            int count = int32(42);
            // Each row is 12 bytes after a 46-byte head, so count=2 needs 70 bytes. Rows become
            // separate lines, one command each.
            if (count < 1 || count > 128 || p.Length != 46 + 12 * count) return Pending("批量购买长度不符");
            var rows = new List<string>();
            for (int i = 0; i < count; i++)
            {
                int at = 46 + i * 12;
                if (int32(at) <= 0 || int32(at + 4) is < 0 or > 255 || int32(at + 8) <= 0)
                    return Pending("购买行参数无效");
                rows.Add($"购买物品/{int32(at)}/{int32(at + 4)}/{int32(at + 8)}");
            }
            return new DecodedRecordedRequest(string.Join('\n', rows));
        }
        if (service == 2)
        {
            if (p.Length < 30) return Pending("出售请求不完整");
            int count = int32(10);
            // Each row is 16 bytes after a 14-byte head, so count=1 gives the 30-byte minimum.
            if (count < 1 || count > 128 || p.Length != 14 + count * 16) return Pending("出售行长度不符");
            // This is the template of the NPC being talked to, or 0 when that NPC is not in the
            // snapshot.
            int shopTemplate = s.Entities.FirstOrDefault(e => e.Id == s.TalkingNpcId && e.Kind == "NPC")?.TemplateId ?? 0;
            var rows = new List<string>();
            for (int i = 0; i < count; i++)
            {
                int at = 14 + i * 16;
                if (int32(at) <= 0 || int32(at + 4) is < 0 or > 511 || int32(at + 8) <= 0 || int32(at + 12) < 0)
                    return Pending("出售行参数无效");
                // The fields at +8 and +4 swap places here. The syntax check relies on this order.
                rows.Add($"出售物品/{int32(at)}/{int32(at + 8)}/{int32(at + 4)}/{int32(at + 12)}/{shopTemplate}");
            }
            return new DecodedRecordedRequest(string.Join('\n', rows));
        }
        if (service == 3)
        {
            if (p.Length != 16) return Pending("修理请求长度不符");
            // -1 asks for a repair of all equipment.
            if (int32(10) == -1) return new("装备全修");
            // Byte 14 selects package 0 or 1.
            if (int32(10) <= 0 || p[14] > 1) return Pending("修理包裹或物品无效");
            return new($"修理物品/{int32(10)}/{p[14]}/{p[15]}");
        }
        if (service == 4)
        {
            if (p.Length != 14 || int32(10) < 0) return Pending("NPC传送索引格式不符");
            return new("NPC传送/" + int32(10));
        }
        return null;
    }
}
internal static class RecordedServiceSyntax
{
    /// <summary>
    /// Names checked here. 穿装备, 接任务 and 使用物品 are checked as well but are not listed.
    /// </summary>
    internal static readonly HashSet<string> Commands = new("检查战斗状态 执行组合键 道具传送 一键拾取 普通拾取 进副本 NPC传送 放弃任务 直接完成任务 选择任务奖励 修理物品 出售物品 出售ID物品".Split(' '));
    internal static IEnumerable<ScriptDiagnostic> Check(Instruction i)
    {
        var arg = i.Args;
        // The local fighting check has no arguments.
        if (i.Name == "检查战斗状态")
        { if (arg.Length != 0) yield return new(i.Line, "错误", "检查战斗状态不需要参数"); yield break; }
        if (i.Name == "执行组合键")
        {
            string error = null;
            if (arg.Length != 1) error = "组合键需要一个参数，如Ctrl+F10";
            else if (!LegacyUiStep.HasExpansion(arg))
                try { RecordedKeyGesture.Parse(arg[0]); } catch (Exception ex) { error = ex.Message; }
            if (error != null) yield return new(i.Line, "错误", error);
            yield break;
        }
        if (i.Name is "一键拾取" or "普通拾取")
        {
            if (arg.Length > 1 || arg.Length == 1 && !LegacyUiStep.HasExpansion(arg) && (!int.TryParse(arg[0], out int c) || c < 1 || c > 10000))
                yield return new(i.Line, "错误", i.Name + "次数需要1至10000");
            yield break;
        }
        if (i.Name == "道具传送")
        {
            // The check needs exactly two arguments. With an expansion present, the item and
            // destination are not checked.
            if (arg.Length != 2 || !LegacyUiStep.HasExpansion(arg) && (!int.TryParse(arg[0], out int item)
                || item != 14351 && item != 59412 || !int.TryParse(arg[1], out int d) || d <= 0))
                yield return new(i.Line, "错误", "道具传送需要59412或14351/正整数传送点");
            yield break;
        }
        // 穿装备 is checked only in its three-argument form, with the same ranges the decoder writes.
        if (i.Name == "穿装备" && arg.Length == 3)
        {
            if (!LegacyUiStep.HasExpansion(arg) && (!int.TryParse(arg[0], out int id) || id <= 0
                || !int.TryParse(arg[1], out int packageIndex) || packageIndex < 0 || packageIndex > 31
                || !int.TryParse(arg[2], out int gridIndex) || gridIndex < 0 || gridIndex > 255))
                yield return new(i.Line, "错误", "穿装备参数无效");
            yield break;
        }
        // (-1, -1) leaves the command unchecked here, including a one-argument 使用物品.
        var (min, max) = i.Name switch
        {
            "进副本" => (2, 2),
            "NPC传送" => (1, 1),
            "放弃任务" or "直接完成任务" => (1, 2),
            "选择任务奖励" => (3, 3),
            "修理物品" => (3, 3),
            "出售物品" or "出售ID物品" => (5, 5),
            "接任务" => (1, 4),
            "使用物品" when arg.Length > 1 => (2, 2),
            _ => (-1, -1),
        };
        if (min < 0) yield break;
        if (arg.Length < min || arg.Length > max)
        { yield return new(i.Line, "错误", i.Name + $"：需要{min}至{max}项参数"); yield break; }
        if (LegacyUiStep.HasExpansion(arg)) yield break;
        var values = new int[arg.Length];
        for (int x = 0; x < arg.Length; x++)
            if ((i.Name != "使用物品" || x != 0) && (!int.TryParse(arg[x], out values[x]) || values[x] < 0))
            { yield return new(i.Line, "错误", i.Name + "：参数需要非负整数"); yield break; }
        // Task IDs fit a ushort and steps and rewards fit a byte, matching the decoded fields.
        var bad = i.Name == "进副本" ? values[1] <= 0
            : i.Name is "放弃任务" or "直接完成任务" or "选择任务奖励" ? values[0] <= 0 || values[0] > 65535
                || arg.Length > 1 && values[1] > 255 || arg.Length > 2 && values[2] > 255
            : i.Name == "接任务" ? values[0] <= 0
            : i.Name == "使用物品" ? values[1] < 1 || values[1] > 999999
            : i.Name == "修理物品" ? values[0] <= 0 || values[1] > 1 || values[2] > 255
            : i.Name is "出售物品" or "出售ID物品" ? values[0] <= 0 || values[1] <= 0 || values[2] > 511
            : false;
        if (bad) yield return new(i.Line, "错误", i.Name + "：参数超出已核对范围");
    }
}
internal static class RecordedStartup
{
    internal static string Upgrade(string text)
    {
        // Accept saved recorder scripts that still contain the route-map startup guard.
        string normalized = text.Replace("\r\n", "\n");
        // The guard must follow a header that opens the text, with an optional BOM, and its map ID
        // must repeat the header's. Otherwise the text comes back unchanged, line endings
        // included.
        if (!Regex.IsMatch(normalized, @"\A(?<header>\uFEFF?// 路线录制 · 地图 ID (?<map>[0-9]+))\n地图ID跳转/\k<map>/2\n停止脚本(?=\n|\z)"))
            return text;
        normalized = Regex.Replace(normalized,
            @"\A(?<header>\uFEFF?// 路线录制 · 地图 ID (?<map>[0-9]+))\n地图ID跳转/\k<map>/2\n停止脚本(?=\n|\z)",
            m => m.Groups["header"].Value + "\n// 启动不检查录制地图\n// 直接执行实际录制操作");
        // Remove only the start-of-loop guard. Ordinary travel loops keep their map travel.
        normalized = Regex.Replace(normalized,
            @"(?m)(?<head>^设置变量/(?<counter>循环次数|录制_[^/\n]+_次数)/0\n\[(?<label>录制_[^\]\n]+|循环起点[0-9]*)\]\n)地图ID跳转/[0-9]+/2\n停止脚本(?=\n|\z)",
            m => m.Groups["counter"].Value == "循环次数" || m.Groups["counter"].Value == m.Groups["label"].Value + "_次数"
                ? m.Groups["head"].Value + "// 循环不检查录制地图\n// 直接重跑实际操作"
                : m.Value);

        // Only the first executable command may be a recorder-start marker. A later
        // legacy move-to marker is not a startup marker and is deliberately preserved.
        var lines = normalized.Split('\n');
        // Scanning starts after the header and skips blanks, comments, recorder variables and
        // labels, and 上飞机 lines. Only a first remaining 移动到坐标 is commented out.
        for (int i = 1; i < lines.Length; i++)
        {
            string line = lines[i].Trim();
            if (line.Length == 0 || line.StartsWith("//") || line.StartsWith("设置变量/录制_") || line.StartsWith("[录制_") || line.StartsWith("上飞机/")) continue;
            if (!line.StartsWith("移动到坐标/")) break;
            lines[i] = "// 已移除录制开始时的原地定位";
            break;
        }
        // An upgraded script always comes back with \n line endings.
        return string.Join('\n', lines);
    }
}
