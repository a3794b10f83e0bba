using System.IO.MemoryMappedFiles;
using System.Text;
using System.Text.Json;
using DragonLauncher;
namespace NewAssistant;
internal sealed record CapturedClientRequest(
    long Sequence, long At, int RoleId, int MapId, int TargetId,
    Vec Position, byte[] Packet, string Error = "");
internal sealed class AssistantOperationCapture : IDisposable
{
    internal const int Header = 128, Record = 32 + 2048 + 32, Count = 256;
    internal const int Payload = 2048, Bytes = Header + Count * Record;
    private readonly MemoryMappedFile mapping;
    private readonly MemoryMappedViewAccessor view;
    private long sequence, drops;
    private bool active;
    private StreamWriter? journal;
    private long lastHeartbeat;
    private bool heartbeatGap;
    private readonly int processId;
    private readonly int roleId;
    private readonly ulong imageBase;
    private readonly AssistantClientLayout clientLayout;
    private long nextIdentityRefresh;
    internal AssistantOperationCapture(AssistantGameBinding binding)
    {
        AssistantTaskRuntime.Resolve(
            binding, out var module, out var layout, out var imageBase);
        processId = binding.ProcessId;
        this.roleId = binding.RoleId;
        this.imageBase = imageBase;
        clientLayout = layout;
        if (!ClientAddressProfile.ForPath(module.FileName).Primary4678)
            throw new NotSupportedException("操作录制当前只接通191/4678");
        var startTime = binding.Process.StartTime.ToUniversalTime().ToFileTimeUtc();
        var name = "Local\\PrisafenRecorder-v1-" + binding.ProcessId.ToString("x8") +
            "-" + startTime.ToString("x16");
        mapping = MemoryMappedFile.CreateOrOpen(
            name, Bytes, MemoryMappedFileAccess.ReadWrite);
        view = mapping.CreateViewAccessor(0, Bytes, MemoryMappedFileAccess.ReadWrite);
        try
        {
            var format = view.ReadInt32(0);
            if (format != 0 && format != 0x31525358)
                throw new IOException("操作录制通道格式不符");
            view.Write(8, 0); view.Write(0, 0x31525358); view.Write(4, 1);
            view.Write(12, binding.RoleId); view.Write(16, Environment.ProcessId);
            using var memory = new AssistantProcessMemory(binding.ProcessId);
            var globalData = memory.ReadUInt64(imageBase + layout.GlobalPointerRva);
            var run = memory.ReadUInt64(globalData + (ulong)layout.GameRunOffset);
            var player = memory.ReadUInt64(
                run + (ulong)layout.HostPlayerOffset);
            var session = memory.ReadUInt64(
                globalData + (ulong)layout.GameSessionOffset);
            if (player == 0 || memory.ReadInt32(player + ClientRoleIdentity.RoleIdOffset) != binding.RoleId)
                throw new IOException("录制角色正在切换");
            view.Write(24, session); view.Write(32, player);
            view.Write(40, run + 56);
            view.Write(48, Environment.TickCount64 + 2000);
            sequence = view.ReadInt64(56); drops = view.ReadInt64(64);
            view.Flush();
            var code = new byte[32];
            BitConverter.GetBytes(imageBase + layout.SendGameDataFunctionRva)
                .CopyTo(code, 0);
            BitConverter.GetBytes(session).CopyTo(code, 8);
            using var invocation = new AssistantUiInvocation(
                binding.ProcessId, code.Length, 1);
            invocation.Run(code, [0xc3], 5);
            active = true;
            lastHeartbeat = Environment.TickCount64;
            view.Write(48, lastHeartbeat + 2000);
            try
            {
                var directory = Path.Combine(AppFiles.User, "recording-logs");
                Directory.CreateDirectory(directory);
                journal = new StreamWriter(Path.Combine(directory,
                    $"{DateTime.Now:yyyyMMdd-HHmmss-fff}-{binding.ProcessId}.jsonl"),
                    false, new UTF8Encoding(false)) { AutoFlush = true };
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        catch
        {
            view.Write(8, 0); view.Dispose(); mapping.Dispose(); throw;
        }
    }
    internal void Pulse()
    {
        if (!active) return;
        var now = Environment.TickCount64;
        if (lastHeartbeat > 0 && now - lastHeartbeat > 2000) heartbeatGap = true;
        lastHeartbeat = now;
        if (now >= nextIdentityRefresh)
        {
            nextIdentityRefresh = now + 500;
            try
            {
                using var memory = new AssistantProcessMemory(processId);
                var globalData = memory.ReadUInt64(imageBase + clientLayout.GlobalPointerRva);
                var run = memory.ReadUInt64(globalData + (ulong)clientLayout.GameRunOffset);
                var player = memory.ReadUInt64(
                    run + (ulong)clientLayout.HostPlayerOffset);
                var session = memory.ReadUInt64(
                    globalData + (ulong)clientLayout.GameSessionOffset);
                if (player == 0 || session == 0 ||
                    memory.ReadInt32(player + ClientRoleIdentity.RoleIdOffset) != roleId)
                { view.Write(8, 0); return; }
                if (view.ReadUInt64(32) != player || view.ReadUInt64(24) != session ||
                    view.ReadUInt64(40) != run + 56)
                {
                    view.Write(8, 0); Thread.MemoryBarrier();
                    view.Write(24, session); view.Write(32, player);
                    view.Write(40, run + 56);
                    Thread.MemoryBarrier();
                }
                view.Write(8, 1);
            }
            catch (IOException) { view.Write(8, 0); return; }
            catch (InvalidOperationException) { view.Write(8, 0); return; }
        }
        view.Write(48, now + 2000);
    }
    internal CapturedClientRequest[] Drain()
    {
        if (!active) return [];
        Pulse();
        Thread.MemoryBarrier();
        var written = view.ReadInt64(56);
        var lost = view.ReadInt64(64);
        var result = new List<CapturedClientRequest>();
        if (heartbeatGap)
        {
            result.Add(new(0, Environment.TickCount64, 0, 0, 0, new Vec(0, 0, 0),
                [], "操作采集心跳曾中断，需核对期间操作"));
            heartbeatGap = false;
        }
        if (lost != drops)
        {
            result.Add(new(0, Environment.TickCount64, 0, 0, 0, new Vec(0, 0, 0), [],
                "操作采集出现并发或超长记录，需核对缺失操作"));
            drops = lost;
        }
        if (written - sequence > Count)
        {
            result.Add(new(0, Environment.TickCount64, 0, 0, 0, new Vec(0, 0, 0), [],
                "操作采集队列溢出，需核对缺失操作"));
            sequence = written - Count;
        }
        for (var next = sequence + 1; next <= written; next++)
        {
            var offset = Header + (next - 1) % Count * Record;
            if (view.ReadInt64(offset) != next) break;
            Thread.MemoryBarrier();
            var raw = new byte[Record];
            view.ReadArray(offset, raw, 0, raw.Length);
            Thread.MemoryBarrier();
            if (view.ReadInt64(offset) != next) break;
            var length = BitConverter.ToInt32(raw, 28);
            var flags = BitConverter.ToInt32(raw, 44);
            sequence = next;
            if (flags != 0 || length < 2 || length > Payload)
            {
                result.Add(new(next, BitConverter.ToInt64(raw, 8), 0, 0, 0,
                    new Vec(0, 0, 0), [], "操作请求不完整，未生成自动指令"));
                continue;
            }
            result.Add(new(next, BitConverter.ToInt64(raw, 8),
                BitConverter.ToInt32(raw, 16), BitConverter.ToInt32(raw, 20),
                BitConverter.ToInt32(raw, 24), new Vec(BitConverter.ToSingle(raw, 32),
                BitConverter.ToSingle(raw, 36), BitConverter.ToSingle(raw, 40)),
                raw.AsSpan(64, length).ToArray()));
        }
        if (journal is not null)
            try
            {
                foreach (var item in result)
                    journal.WriteLine(JsonSerializer.Serialize(new
                    {
                        utc = DateTimeOffset.UtcNow, item.Sequence, item.At,
                        item.RoleId, item.MapId, item.TargetId, Position = item.Position,
                        packet = Convert.ToHexString(item.Packet),
                        item.Error
                    }));
            }
            catch (IOException)
            {
                journal.Dispose();
                journal = null;
            }
        return result.ToArray();
    }
    public void Dispose()
    {
        if (active)
        {
            view.Write(8, 0); view.Write(48, 0L); view.Flush();
            active = false;
        }
        journal?.Dispose();
        view.Dispose(); mapping.Dispose();
    }
}
