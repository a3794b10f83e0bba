/*
 * Exercises the live-client layer with inputs the tests build themselves. A fixed Snapshot
 * resolves entity ids when requests are encoded and decoded. A PE32+ image assembled in memory
 * feeds the image parser, the layout resolver and the inspect report. A dictionary-backed read
 * function drives the pointer search.
 */
using System.Text;
using System.Text.Json;

namespace NewAssistant.Tests;

public class LiveClientTests
{
    /// <summary>
    /// Entity -5 is a monster with template 77, and -6 is the NPC being talked to, with template
    /// 601. The drop id 0xC0000009 is -1073741815 as a signed int.
    /// </summary>
    static Snapshot Observed() => new()
    {
        RoleId = 1, TalkingNpcId = -6, Position = new Vec(),
        Entities = [new Entity { Id = -5, TemplateId = 77, Name = "野狼", Kind = "怪物" }, new Entity { Id = -6, TemplateId = 601, Name = "药店老板", Kind = "NPC" },
            new Entity { Id = unchecked((int)0xC0000009), TemplateId = 4001, Name = "狼皮", Kind = "掉落", Position = new Vec(2, 0, 0) }]
    };

    /// <summary>
    /// Each row gives a kind, its comma-separated arguments and the script line expected after a
    /// round trip. Entity ids come back as template ids. Cast on another entity adds a select line,
    /// and target 1, equal to RoleId, gives 自身. Sell appends 601, the template of the talking NPC.
    /// </summary>
    [Theory]
    [InlineData("Select", "-5", "选中目标/77")]
    [InlineData("Select", "0", "取消选中")]
    [InlineData("Cast", "11,-5", "选中目标/77\n使用技能/11/目标")]
    [InlineData("Cast", "11,1", "使用技能/11/自身")]
    [InlineData("Genie", "21,1", "使用精灵技能/21/自身")]
    [InlineData("Attack", "-5", "使用普攻/77")]
    [InlineData("UseItem", "3001,3", "使用物品/3001/3")]
    [InlineData("UseItem", "3001", "使用物品/3001")]
    [InlineData("Pickup", "-1073741815", "普通拾取/1")]
    [InlineData("PickupAll", "", "一键拾取/1")]
    [InlineData("CloseWindows", "", "关闭多余窗口")]
    [InlineData("Equip", "1001,2,5", "穿装备/1001/2/5")]
    [InlineData("Hello", "-6", "对话NPC/601")]
    [InlineData("Purchase", "3001,4,10,", "购买物品/3001/4/10")]
    [InlineData("ReturnTask", "7001,2", "交任务/7001/2")]
    [InlineData("AcceptTask", "501", "接任务/501")]
    [InlineData("Repair", "1001,1,3", "修理物品/1001/1/3")]
    [InlineData("Repair", "-1,0,0", "装备全修")]
    [InlineData("NpcTeleport", "3", "NPC传送/3")]
    [InlineData("Sell", "1001,2,5,0", "出售物品/1001/2/5/0/601")]
    [InlineData("AbandonTask", "7001,1", "放弃任务/7001/1")]
    [InlineData("CompleteTask", "7001,1", "直接完成任务/7001/1")]
    [InlineData("TaskReward", "7001,1,2", "选择任务奖励/7001/1/2")]
    [InlineData("EnterInstance", "3,9", "进副本/3/9")]
    [InlineData("Teleport", "12", "传送至/12")]
    [InlineData("ItemTeleport", "59412,7", "道具传送/59412/7")]
    public void EachRequestDecodesBackToItsScriptCommand(string kind, string args, string script)
    {
        // Splitting an empty string would give one empty element, so an empty args string is
        // passed as an empty array.
        var packet = LiveRequests.Encode(kind, args.Length == 0 ? [] : args.Split(','), Observed());
        Assert.NotNull(packet);
        Assert.Equal(script, RecordedRequestDecoder.Decode(packet, Observed()).Script);
    }

    [Fact]
    public void AKindWithNoKnownRequestIsNotEncoded()
    {
        Assert.Null(LiveRequests.Encode("Move", ["1", "2", "3"], Observed()));
        Assert.False(LiveRequests.Knows("Chat"));
        // PickupAll encodes against Observed but yields null against an empty Snapshot.
        Assert.Null(LiveRequests.Encode("PickupAll", [], new Snapshot()));
    }

    /// <summary>A minimal PE32+ image: one .text section holding an export directory with one name.</summary>
    internal static byte[] Pe()
    {
        var image = new byte[0x400];
        void Put(int at, object value) => (value switch { int i => BitConverter.GetBytes(i), short h => BitConverter.GetBytes(h), long l => BitConverter.GetBytes(l), string t => Encoding.ASCII.GetBytes(t), _ => throw new ArgumentException() }).CopyTo(image, at);
        // e_lfanew at 0x3C points to the signature at 0x40. The file header declares an x64
        // machine, one section and a 0xF0-byte optional header. That header has magic 0x20B, image
        // base 0x140000000 and an export directory at RVA 0x1000, size 0x40.
        Put(0, "MZ"); Put(0x3C, 0x40); Put(0x40, "PE\0\0"); Put(0x44, unchecked((short)0x8664)); Put(0x46, (short)1); Put(0x54, (short)0xF0);
        const int optional = 0x58;
        Put(optional, (short)0x20B); Put(optional + 24, 0x140000000L); Put(optional + 112, 0x1000); Put(optional + 116, 0x40);
        const int section = optional + 0xF0;
        // .text maps virtual 0x1000 to file offset 0x200, so an RVA r inside it lies at file
        // offset r - 0xE00. For example, RVA 0x1010 lies at 0x210.
        Put(section, ".text"); Put(section + 8, 0x200); Put(section + 12, 0x1000); Put(section + 16, 0x200); Put(section + 20, 0x200);
        // Export directory at RVA 0x1000: one function at RVA 0x1100, named "GetSkillName".
        Put(0x200 + 20, 1); Put(0x200 + 24, 1); Put(0x200 + 28, 0x1040); Put(0x200 + 32, 0x1044); Put(0x200 + 36, 0x1048);
        // The address table at file 0x240 holds RVA 0x1100. The name table points to RVA 0x1050,
        // which is file 0x250, where the name string sits. The ordinal table holds 0.
        Put(0x240, 0x1100); Put(0x244, 0x1050); Put(0x248, (short)0); Put(0x250, "GetSkillName\0");
        return image;
    }

    [Fact]
    public void ThePeImageAndTheResolverReadABuildMadeInTheTest()
    {
        var bytes = Pe();
        var image = new AssistantPeImage(bytes);
        Assert.Equal(0x140000000UL, image.ImageBase);
        Assert.Equal(0x1000u, image.FindSection(".text").VirtualAddress);
        Assert.Equal(0x210, image.RvaToOffset(0x1010));
        Assert.Equal(0x1010u, image.OffsetToRva(0x210));
        Assert.Equal(0x1100u, image.FindExportRva("GetSkillName"));
        Assert.Throws<InvalidDataException>(() => image.FindExportRva("Other"));
        var path = Path.Combine(Path.GetTempPath(), "elementclient-" + Guid.NewGuid().ToString("N") + ".exe");
        File.WriteAllBytes(path, bytes);
        // The image parses, yet the resolver throws NotSupportedException for this build.
        // --inspect-client still writes a JSON report whose profile is 未适配.
        Assert.Equal("客户端未适配", Assert.Throws<NotSupportedException>(() => AssistantClientLayoutResolver.Load(path)).Message);
        var output = new StringWriter();
        Assert.True(Program.TryReport(["--inspect-client", path], output));
        using var report = JsonDocument.Parse(output.ToString());
        Assert.Equal("未适配", report.RootElement.GetProperty("profile").GetString());
    }

    [Fact]
    public void AGuardThatDoesNotMatchRefusesBeforeAnyCall()
    {
        var bytes = Pe();
        // Changing the last byte gives this file a different hash from the unmodified image.
        bytes[0x3FF] = 1;
        var path = Path.Combine(Path.GetTempPath(), "elementclient-" + Guid.NewGuid().ToString("N") + ".exe");
        File.WriteAllBytes(path, bytes);
        var hash = AssistantClientBuilds.HashFile(path);
        AssistantClientBuilds.Find(hash);
        var table = (Dictionary<string, AssistantClientBuild>)typeof(AssistantClientBuilds).GetField("table", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.GetValue(null)!;
        lock (table) table[hash] = new AssistantClientBuild { Sha256 = hash, Guards = { ["1100"] = "C3" } };
        // The entry is removed in finally, under the same lock, so a failed assertion leaves
        // nothing in the shared table.
        try { Assert.Equal("客户端代码校验不符：1100", Assert.Throws<InvalidDataException>(() => AssistantPeriodicNative.RequireGuards(4242, path)).Message); }
        finally { lock (table) table.Remove(hash); }
        using var call = new AssistantUiInvocation(System.Diagnostics.Process.GetCurrentProcess().Id, 1, 1);
        Assert.Throws<InvalidDataException>(() => call.Run([], [0xC3], 1));
    }

    [Fact]
    public void AWaitOnMonstersStaysPendingOnALiveReadThatHasNone()
    {
        var script = new ScriptEngine();
        script.Load(ScriptDocument.Parse("等待周围无怪/30\n记录信息/清完", ""));
        script.Start();
        var live = new RuntimeContext { Adapter = new ReplayAdapter(Drill.World()), State = new Snapshot { Connected = true, RoleId = 1, Known = [.. LiveAdapter.Reads] }, Config = new(), Log = _ => { } };
        script.Tick(live, true);
        script.Tick(live, true);
        Assert.Equal("第1行 等待：等待周围无怪/30", script.Status);
    }

    [Fact]
    public void NestedPointersAreFoundDirectlyOrOneObjectDown()
    {
        // Reads of unmapped addresses throw. Base 0x1000 plus 0x600 holds 0x5000, whose first word
        // is 0xAAAA, so that value is found directly. 0xBBBB is one object down, at 0x7000,
        // through the word at 0x5008.
        var memory = new Dictionary<ulong, ulong> { [0x1600] = 0x5000, [0x5000] = 0xAAAA, [0x5008] = 0x7000, [0x7000] = 0xBBBB };
        ulong Read(ulong address) => memory.TryGetValue(address, out var word) ? word : throw new IOException("unreadable");
        Assert.Equal(0x5000UL, AssistantTaskRuntime.FindNestedPointer(Read, 0x1000, 0x600, 0xAAAA));
        Assert.Equal(0x7000UL, AssistantTaskRuntime.FindNestedPointer(Read, 0x1000, 0x600, 0xBBBB));
        // 0xCCCC appears nowhere, and base 0x2000 leads to the unmapped 0x2600. Both cases return
        // 0 instead of throwing.
        Assert.Equal(0UL, AssistantTaskRuntime.FindNestedPointer(Read, 0x1000, 0x600, 0xCCCC));
        Assert.Equal(0UL, AssistantTaskRuntime.FindNestedPointer(Read, 0x2000, 0x600, 0xAAAA));
    }

    [Fact]
    public void KeyGesturesCompleteOnReleaseWithThePressModifiersAndIgnoreRepeats()
    {
        // A press of key 17 and a press of F10 at 10 with mask 2 return nothing, and a repeated
        // press at 40 is ignored. The release at 90 returns the gesture with mask 2 and time 10,
        // even though its own mask is 0.
        var assembler = new KeyboardGestureAssembler();
        Assert.Null(assembler.Feed(17, false, 0, 2));
        Assert.Null(assembler.Feed((ushort)Keys.F10, false, 10, 2));
        Assert.Null(assembler.Feed((ushort)Keys.F10, false, 40, 2));
        Assert.Equal(new RecordedKeyGesture((int)Keys.F10, 2, 10), assembler.Feed((ushort)Keys.F10, true, 90, 0));
        Assert.Null(assembler.Feed((ushort)Keys.A, true, 100, 0));
        Assert.Null(assembler.Feed((ushort)Keys.A, false, 110, 0));
        assembler.Reset();
        Assert.Null(assembler.Feed((ushort)Keys.A, true, 120, 0));
        // Parsing adds up modifier bits: Ctrl plus Shift gives 6 and Alt gives 1, matching Ctrl as
        // 2 in Feed. An empty key or an unknown modifier throws.
        Assert.Equal(new RecordedKeyGesture((int)Keys.F10, 6, 0), RecordedKeyGesture.Parse("Ctrl + Shift + F10"));
        Assert.Equal(new RecordedKeyGesture((int)Keys.D5, 1, 0), RecordedKeyGesture.Parse("Alt+5"));
        Assert.Throws<InvalidDataException>(() => RecordedKeyGesture.Parse("Ctrl+"));
        Assert.Throws<InvalidDataException>(() => RecordedKeyGesture.Parse("Meta+F1"));
    }
}
