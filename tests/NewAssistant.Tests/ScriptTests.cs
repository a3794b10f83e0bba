/*
 * Tests the script engine, the route recorder and the script report. Most run script text through
 * a drill and watch for 脚本记录 log lines or the script status, which names the 1-based line a script
 * stopped or waits on. The duration parser, recorder and report are called directly.
 */
using System.Text.Json;

namespace NewAssistant.Tests;

public class ScriptTests
{
    /// <summary>
    /// Builds a drill whose config holds only the script. Passing start: false leaves it idle so it
    /// can be single-stepped. The caller disposes the returned drill.
    /// </summary>
    static Drill Run(string script, Action<ReplayWorld>? change = null, bool start = true)
    {
        var drill = new Drill(new AssistantConfig { ScriptText = script }, change: change);
        if (start) drill.Runtime.StartModule(ModuleId.Scripts);
        return drill;
    }

    /// <summary>
    /// A numeric jump to 2 lands on the third line. The call returns after 标记调用 with 甲 = 7
    /// substituted, and 停止脚本 keeps control from falling into the subroutine again. 7 × 3 = 21 takes
    /// the equal branch. The drill role has over 2000 health.
    /// </summary>
    [Theory]
    [InlineData("无条件跳转/2\n记录信息/跳过\n记录信息/到达", "到达", "跳过")]
    [InlineData("无条件跳转/[终点]\n记录信息/跳过\n[终点]\n记录信息/到达", "到达", "跳过")]
    [InlineData("标记调用/子程序\n记录信息/返回后#甲#\n停止脚本\n[子程序]\n设置变量/甲/7\n标记返回\n记录信息/越过返回", "返回后7", "越过返回")]
    [InlineData("设置变量/甲/7\n变量运算/甲/乘/3\n判断跳转/#甲#/=/21/[对]\n记录信息/错\n[对]\n记录信息/对", "对", "错")]
    [InlineData("判断跳转/<自身血量>/大于/2000/2\n记录信息/少\n记录信息/多", "多", "少")]
    public void JumpsCallsVariablesAndExpressions(string script, string reached, string skipped)
    {
        using var drill = Run(script);
        // Checking only after the script ends gives the skipped line every chance to have run.
        drill.Until(() => !drill.Runtime.IsActive(ModuleId.Scripts) && drill.Logged("脚本记录：" + reached));
        Assert.False(drill.Logged("脚本记录：" + skipped));
    }

    [Fact]
    public void AWaitStaysOnItsLineUntilMet()
    {
        using var drill = Run("等待坐标/25/25/0/1\n记录信息/到了");
        drill.Until(() => drill.Runtime.ScriptStatus.StartsWith("第1行 等待"));
        Assert.Equal(1, drill.Runtime.ScriptLine);
        drill.Runtime.Once("Move", ["25", "0", "25"]);
        drill.Until(() => drill.Logged("脚本记录：到了"));
    }

    [Fact]
    public void ACommandTheEngineCannotRunStopsWithItsLine()
    {
        using var drill = Run("记录信息/一\n进副本/1/2");
        // 进副本 maps to EnterInstance, which the drill does not simulate, so the script stops and
        // its status keeps the line. An unknown command also stops it, with its own log.
        drill.Until(() => drill.Runtime.ScriptStatus.StartsWith("第2行："));
        Assert.False(drill.Runtime.IsActive(ModuleId.Scripts));
        Assert.Equal("第2行：演练尚未模拟 EnterInstance", drill.Runtime.ScriptStatus);
        using var unknown = Run("跳舞/一下");
        unknown.Until(() => unknown.Logged("尚未适配的古叶命令：跳舞"));
        Assert.False(unknown.Runtime.IsActive(ModuleId.Scripts));
    }

    [Fact]
    public void AnItemNamedInAScriptIsUsedAsOneGivenById()
    {
        // The item is named, not numbered, yet it resolves to id 3001, whose count reads 9 after
        // the one use.
        using var drill = Run("使用物品/金疮药\n记录信息/用完");
        drill.Until(() => drill.Logged("脚本记录：用完"));
        Assert.True(drill.Logged("第1行 使用物品：已使用 金疮药"));
        Assert.Equal(9, drill.Runtime.Current.Items.Single(i => i.Id == 3001).Count);
    }

    [Fact]
    public void ARefusedFightStartEndsTheScriptAtItsLine()
    {
        using var drill = Run("记录信息/一\n启动打怪\n记录信息/二");
        drill.Until(() => drill.Runtime.ScriptStatus.StartsWith("第2行：") && !drill.Runtime.IsActive(ModuleId.Scripts));
        Assert.Equal("第2行：请先勾选挂机怪物", drill.Runtime.ScriptStatus);
        Assert.False(drill.Logged("脚本记录：二"));
    }

    [Fact]
    public void ARecordedKeyIsWrittenInItsPlaceUnlessACapturedRequestStandsForIt()
    {
        using var drill = new Drill();
        var first = ScriptRecordingState.From(drill.Runtime.Current, true);
        var at = first.Role.AtMs;
        var moved = first with { Role = first.Role with { AtMs = at + 1000, Position = new Vec(10, 0, 0) } };
        var route = new RouteRecorder();
        route.Observe(first, []);
        route.Observe(moved, []);
        // The third observation carries a captured request at +520 and three keys. Ctrl+F10 at
        // +100 is written before the move to x=10. Esc at +500 is dropped because the request just
        // after it stands for it. F10, flagged as a fight shortcut, is dropped too.
        var escape = new CapturedClientRequest(1, at + 520, 1001, 1, 0, moved.Role.Position, [0xF8, 0xFF]);
        route.Observe(moved with { Role = moved.Role with { AtMs = at + 2000 }, Operations = [escape] }, [],
            [RecordedKeyGesture.Parse("Ctrl+F10") with { At = at + 100 }, new RecordedKeyGesture(27, 0, at + 500), new RecordedKeyGesture((int)Keys.F10, 0, at + 600) { FightShortcut = true }]);
        var lines = route.Text.Split('\n');
        Assert.Equal("执行组合键/Ctrl+F10", lines[1]);
        Assert.StartsWith("移动到坐标/10/", lines[2]);
        Assert.DoesNotContain(lines, line => line.StartsWith("执行组合键/Esc") || line == "执行组合键/F10");
    }

    [Fact]
    public void PauseAndSingleStep()
    {
        // Each StepScript runs one line, and the 400 ms sleep shows the next line does not run on
        // its own.
        using var drill = Run("记录信息/一\n记录信息/二\n延迟/30\n记录信息/三", start: false);
        drill.Runtime.StepScript();
        drill.Until(() => drill.Logged("脚本记录：一"));
        Thread.Sleep(400);
        Assert.False(drill.Logged("脚本记录：二"));
        drill.Runtime.StepScript();
        drill.Until(() => drill.Logged("脚本记录：二"));
        drill.Runtime.PauseScript();
        drill.Until(() => drill.Runtime.ScriptStatus.Contains("延迟 30"));
        drill.Runtime.PauseScript();
        drill.Until(() => drill.Runtime.ModuleStatus(ModuleId.Scripts) == "已手动暂停");
        drill.Runtime.StopModule(ModuleId.Scripts);
        Assert.False(drill.Logged("脚本记录：三"));
    }

    [Fact]
    public void DurationsTakeSecondsByDefault()
    {
        // A bare number is seconds, so 1.5 is 1500 ms. A unit suffix overrides that, and a
        // trailing backslash is accepted. Zero or non-numeric text throws.
        Assert.Equal(1500, ScriptEngine.Duration("1.5").TotalMilliseconds);
        Assert.Equal(500, ScriptEngine.Duration("500毫秒\\").TotalMilliseconds);
        Assert.Equal(120000, ScriptEngine.Duration("2分钟").TotalMilliseconds);
        Assert.Throws<InvalidDataException>(() => ScriptEngine.Duration("0"));
        Assert.Throws<InvalidDataException>(() => ScriptEngine.Duration("abc"));
    }

    [Fact]
    public void TheReportOptionPrintsJsonForAScriptFolder()
    {
        // One file parses and the other holds an unknown command and a jump to a missing label, so
        // only one counts as syntax-ready. Inspecting never runs the scripts.
        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "scripts-" + Guid.NewGuid().ToString("N"))).FullName;
        File.WriteAllText(Path.Combine(folder, "好.txt"), "移动到坐标/1/2/3\n停止脚本");
        File.WriteAllText(Path.Combine(folder, "坏.txt"), "跳舞\n标记跳转/无处");
        var output = new StringWriter();
        Assert.True(Program.TryReport(["--inspect-scripts", folder], output));
        using var report = JsonDocument.Parse(output.ToString());
        Assert.Equal(2, report.RootElement.GetProperty("totalFiles").GetInt32());
        Assert.Equal(1, report.RootElement.GetProperty("syntaxReady").GetInt32());
        Assert.False(report.RootElement.GetProperty("executed").GetBoolean());
    }
}
