/*
 * Drives the real MainWindow on a WinForms host over a bound Drill. Pages are switched through the
 * navigation control, and private handlers are reached by reflection where a mouse action would be
 * needed. Tests wait on labels, the log box or the runtime snapshot. Several then read the
 * configuration back from Program.ConfigPath to confirm that edits were saved. The desktop
 * collection keeps these tests from running alongside the other tests in it.
 */
namespace NewAssistant.Tests;

[Collection("desktop")]
public class MainWindowTests
{
    /// <summary>
    /// The window and the drill share the caller's config object, so the test can check edits after
    /// Run returns. The drill is disposed when the host finishes.
    /// </summary>
    static void WithWindow(AssistantConfig config, Func<MainWindow, Drill, Task> script)
    {
        using var drill = new Drill(config);
        WinFormsHost.Run(() => new MainWindow(drill.Runtime, config), form => script((MainWindow)form, drill), 60000);
    }

    /// <summary>Opens the page from the navigation, as a click there does, and returns its body.</summary>
    static Control Page(MainWindow window, string title)
    {
        // The index follows the page order. A missing title gives -1, and then Single throws.
        WinFormsHost.Find<SportNavigation>(window).SelectedIndex = window.Pages.ToList().FindIndex(p => p.Title == title);
        return window.Pages.Single(p => p.Title == title).Page;
    }

    [Fact]
    public void OpensWithEveryPageAndFollowsTheDrill()
    {
        WithWindow(new AssistantConfig(), async (window, drill) =>
        {
            Assert.Equal(["角色与设置", "保护反应", "状态反应", "自动挂机", "状态技能", "本机跟随", "定时动作", "自动喊话", "脚本", "装备工作区"],
                window.Pages.Select(p => p.Title));
            await WinFormsHost.Until(() => WinFormsHost.All(window).OfType<Label>().Any(l => l.Text == "演练角色  ·  ID 1001"));
            // Setting HOLD_MS keeps the window up that many milliseconds. A non-numeric value
            // makes int.Parse throw.
            var hold = Environment.GetEnvironmentVariable("HOLD_MS");
            if (hold is not null) await Task.Delay(int.Parse(hold));
        });
    }

    [Fact]
    public void AnActionTakenOffARuleIsListedAndCanBeAddedBack()
    {
        var config = new AssistantConfig();
        WithWindow(config, (window, drill) =>
        {
            var editor = WinFormsHost.Find<RuleTransferEditor>(Page(window, "保护反应"));
            // An item action is added to a new rule and then removed. After that it must show up
            // as a row in the choice lists. Invoking the transfer on that row puts it back on the
            // rule, as the config assertion shows.
            Assert.True(editor.SaveCondition());
            Assert.True(editor.TryAddAction(new Response { Type = ResponseType.Item, Id = 3999, Name = "旧药" }));
            Assert.True(editor.RemoveAt(0));
            var row = WinFormsHost.All(editor.Choices).OfType<ListView>().SelectMany(l => l.Items.Cast<ListViewItem>()).Single(i => i.Text == "旧药");
            // What a double-click on the row does.
            typeof(ResponseChecklistEditor).GetMethod("RequestTransfer", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.Invoke(editor.Choices, [row]);
            return Task.CompletedTask;
        });
        Assert.Equal(3999, config.Protection.Single().Action.Id);
    }

    [Fact]
    public void AProtectionRuleAddedInTheEditorReachesTheRuntimeAndFires()
    {
        var config = new AssistantConfig();
        WithWindow(config, async (window, drill) =>
        {
            var editor = WinFormsHost.Find<RuleTransferEditor>(Page(window, "保护反应"));
            // The threshold box starts at 50. Raising it to 80 is what the log line later echoes
            // as 小于 80%.
            var threshold = WinFormsHost.All(editor).OfType<NumericUpDown>().First(n => n.Value == 50);
            threshold.Value = 80;
            Assert.True(editor.SaveCondition());
            Assert.True(editor.TryAddAction(new Response { Type = ResponseType.Item, Id = 3001, Name = "金疮药" }));
            WinFormsHost.Find<Button>(Page(window, "保护反应"), b => b.Text == "启动").PerformClick();
            await WinFormsHost.Until(() => drill.Runtime.Current.Hp == 3400);
            await WinFormsHost.Until(() => window.LogBox.Text.Contains("保护反应 · 自身生命小于 80%：已使用 金疮药"));
        });
        Assert.Equal(80, config.Protection.Single().Threshold);
        // The threshold must be in the shared config and also in the saved config file.
        Assert.Equal(80, AppFiles.Read(Program.ConfigPath, new AssistantConfig()).Protection.Single().Threshold);
    }

    [Fact]
    public void ARealRoleBindLoadsItsOwnSettingsIntoThePages()
    {
        var root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "game-" + Guid.NewGuid().ToString("N"))).FullName;
        // The role identity comes from this empty game root and role 1001, the drill's role id
        // shown in the label.
        var role = RoleSettingsIdentity.Create(root, 1001);
        var store = new RoleSettingsStore(Path.Combine(AppFiles.User, "roles"));
        var potion = new Response { Type = ResponseType.Item, Id = 3001, Name = "金疮药" };
        store.Save(role, new RoleSettings { Protection = [new Rule { Trigger = TriggerType.Resource, Threshold = 30, Action = potion }] }, "演练角色");
        var config = new AssistantConfig();
        WithWindow(config, async (window, drill) =>
        {
            // The replay factory ignores its arguments, so binding in Observe mode with this root
            // still runs the drill. The stored role settings for the root are loaded, as the log
            // line confirms.
            drill.Runtime.Bind(System.Diagnostics.Process.GetCurrentProcess().Id, RunMode.Observe, root);
            await WinFormsHost.Until(() => window.LogBox.Text.Contains("已载入角色专属设置：演练角色"));
            var editor = WinFormsHost.Find<RuleTransferEditor>(Page(window, "保护反应"));
            Assert.Equal(1, WinFormsHost.Find<DataGridView>(editor).Rows.Count);
            Assert.True(editor.SaveCondition());
            // A second rule at the default 50 is added. The role store and the global config must
            // both then list 30 and 50, in that order.
            Assert.True(editor.TryAddAction(potion));
        });
        Assert.Equal([30, 50], store.Load(role, out _).Protection.Select(r => r.Threshold));
        Assert.Equal([30, 50], AppFiles.Read(Program.ConfigPath, new AssistantConfig()).Protection.Select(r => r.Threshold));
    }

    [Fact]
    public void StartingTheFightPageWithNothingTickedShowsTheRefusal()
    {
        WithWindow(new AssistantConfig(), async (window, drill) =>
        {
            WinFormsHost.Find<Button>(Page(window, "自动挂机"), b => b.Text == "启动").PerformClick();
            await WinFormsHost.Until(() => window.LogBox.Text.Contains("请先勾选挂机怪物"));
            Assert.False(drill.Runtime.IsActive(ModuleId.Fight));
        });
    }

    [Fact]
    public void ATickedMonsterThatIsNoLongerDetectedShowsAsSuch()
    {
        WithWindow(new AssistantConfig(), async (window, drill) =>
        {
            var monsters = WinFormsHost.Find<NamedChecklist>(Page(window, "自动挂机"));
            // 山贼 must be listed after a refresh. Once unbound, a second refresh keeps the ticked
            // row and marks it as not currently detected.
            WinFormsHost.Find<Button>(monsters, b => b.Text == "刷新怪物").PerformClick();
            monsters.List.Items.Cast<ListViewItem>().Single(i => i.Text == "山贼").Checked = true;
            drill.Runtime.Unbind();
            await WinFormsHost.Until(() => !drill.Runtime.Current.Connected);
            WinFormsHost.Find<Button>(monsters, b => b.Text == "刷新怪物").PerformClick();
            var row = monsters.List.Items.Cast<ListViewItem>().Single(i => i.Text == "山贼");
            Assert.Equal(("已选 · 当前未侦测", true), (row.SubItems[1].Text, row.Checked));
        });
    }

    [Fact]
    public void TheCraftingPageShowsTheRefusalOutsideALiveClient()
    {
        var sword = new CraftItemRef { Id = 1001, Slot = 2, Name = "青铜剑" };
        var config = new AssistantConfig { Crafting = new CraftSettings { RefineEquipment = [sword], RefineOrb = new CraftItemRef { Id = 4001 } } };
        WithWindow(config, async (window, drill) =>
        {
            var page = Page(window, "装备工作区");
            // Saving before any bag was read keeps the saved refine choice.
            WinFormsHost.Find<Button>(page, b => b.Text == "保存装备设置").PerformClick();
            WinFormsHost.Find<Button>(page, b => b.Text == "刷新背包与配方").PerformClick();
            // The drill is not a live x64 client, so the refresh ends in the refusal label rather
            // than bag contents.
            await WinFormsHost.Until(() => WinFormsHost.All(page).OfType<Label>().Any(l => l.Text == "请先绑定支持装备功能的x64角色"));
        });
        var saved = AppFiles.Read(Program.ConfigPath, new AssistantConfig()).Crafting;
        // The ids preset in the config must still be in the saved file after the save click.
        Assert.Equal((1001, 4001), (Assert.Single(saved.RefineEquipment).Id, saved.RefineOrb?.Id));
    }

    [Fact]
    public void AScriptOpenedFromTheLibraryRunsToItsEnd()
    {
        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "library-" + Guid.NewGuid().ToString("N"))).FullName;
        File.WriteAllText(Path.Combine(folder, "补给.txt"), "移动到坐标/-3/-4/0\n对话NPC/药店老板\n停止脚本\n");
        WithWindow(new AssistantConfig { ScriptFolder = folder }, async (window, drill) =>
        {
            var page = Page(window, "脚本");
            var library = WinFormsHost.Find<ScriptLibraryPanel>(page);
            var node = WinFormsHost.Find<TreeView>(library).Nodes.Cast<TreeNode>().Single();
            // The folder holds one file, so the tree has a single node, and the private Open
            // handler is invoked on it directly.
            typeof(ScriptLibraryPanel).GetMethod("Open", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.Invoke(library, [node]);
            var script = WinFormsHost.Find<ScriptPage>(page);
            Assert.StartsWith("移动到坐标/-3/-4/0", script.Editor.Text);
            Assert.Equal("检查通过，没有发现问题", script.Diagnostics.Items[0]);
            WinFormsHost.Find<Button>(page, b => b.Text == "启动").PerformClick();
            await WinFormsHost.Until(() => drill.Runtime.ScriptStatus == "脚本已结束（第3行 停止脚本）");
            // Talking shows that the NPC step reached the drill before the script ended.
            Assert.True(drill.Runtime.Current.Talking);
        });
    }

    [Fact]
    public void RecordingInTheDrillWritesTheRouteIntoTheEditor()
    {
        WithWindow(new AssistantConfig(), async (window, drill) =>
        {
            var page = Page(window, "脚本");
            var script = WinFormsHost.Find<ScriptPage>(page);
            WinFormsHost.Find<Button>(page, b => b.Text == "开始录制").PerformClick();
            await Task.Delay(600);
            // Move takes x, y, z, yet the recorded line is written with -4 before 0. The NPC is
            // addressed by entity id -2147483392 and recorded by its name in brackets.
            drill.Runtime.Once("Move", ["-3", "0", "-4"]);
            await WinFormsHost.Until(() => drill.Runtime.Current.Position.X == -3);
            drill.Runtime.Once("Hello", [(-2147483392).ToString()]);
            await WinFormsHost.Until(() => drill.Runtime.Current.Talking);
            await Task.Delay(900);
            WinFormsHost.Find<Button>(page, b => b.Text == "结束录制").PerformClick();
            Assert.Equal("// 路线录制 · 地图 ID 1\n移动到坐标/-3/-4/0\n对话NPC/[药店老板]", script.Editor.Text.Trim());
        });
    }
}
