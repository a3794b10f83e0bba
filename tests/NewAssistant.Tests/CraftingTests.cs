using System.Text.Json;

namespace NewAssistant.Tests;

public class CraftingTests
{
    [Fact]
    public void TheCatalogReadsNamesKindsMonstersNpcsAndRecipes()
    {
        var root = ElementsFile.Sample();
        var items = AssistantElementsCatalog.Load(root);
        Assert.Equal(("青铜剑", AssistantItemKind.Equipment, 1L, 30), (items[1001].Name, items[1001].Kind, items[1001].EquipMask, items[1001].Level));
        Assert.Equal(AssistantItemKind.SoulStone, items[2001].Kind);
        Assert.Equal("野狼", AssistantElementsCatalog.LoadMonsterNames(root)[501]);
        Assert.Equal("药店老板", AssistantElementsCatalog.LoadMaintenance(root).NpcNames[601]);
        var recipe = Assert.Single(AssistantElementsCatalog.LoadEngraveRecipes(root));
        Assert.Equal(("利刃雕刻", 20, 10, 100), (recipe.Name, recipe.DurationTicks, recipe.MinimumEquipmentLevel, recipe.MaximumEquipmentLevel));
        Assert.Equal("道具 3001 ×2", Assert.Single(recipe.Materials).ToString());
        Assert.Equal("攻击", Assert.Single(recipe.Attributes).Name);
        Assert.Equal("青铜剑", AssistantElementsCatalog.LoadTimedItemCatalog(root)[1001].Name);
    }

    [Fact]
    public void TheDataReportPrintsJsonForAGameRoot()
    {
        var output = new StringWriter();
        Assert.True(Program.TryReport(["--inspect-data", ElementsFile.Sample()], output));
        using var report = JsonDocument.Parse(output.ToString());
        Assert.Equal("30000276", report.RootElement.GetProperty("version").GetString());
        Assert.Equal(1, report.RootElement.GetProperty("monsters").GetInt32());
        Assert.Equal(1, report.RootElement.GetProperty("npcs").GetInt32());
        Assert.False(Program.TryReport(["--unknown", "x"], output));
    }

    /// <summary>An in-memory bag that refines, embeds and engraves as the game would.</summary>
    sealed class Forge : ICraftingBackend
    {
        internal readonly AssistantInventorySnapshot Bag = new();
        internal readonly List<AssistantEngraveRecipe> Recipes = [Recipe(7001, 3001)];
        internal readonly Queue<int> EngraveValues = new();
        internal readonly List<string> Sent = [];
        internal readonly AssistantInventoryItem Sword = new() { Id = 1001, Position = 2, Name = "青铜剑", SocketCount = 2, EquipMask = 1, Level = 30 };
        int signature;

        internal Forge()
        {
            Bag.Equipment.Add(Sword);
            Bag.SoulStones.Add(new AssistantInventoryItem { Id = 2001, Position = 5, Name = "红魂石", Count = 9 });
            Bag.AllItems.Add(new AssistantInventoryItem { Id = 3001, Position = 6, Name = "雕刻石", Count = 10 });
        }

        public Task<CraftingSample> Read(CancellationToken token)
        {
            var bag = AppFiles.Clone(Bag);
            bag.PocketSignature = signature.ToString();
            return Task.FromResult(new CraftingSample(new Snapshot { Session = "s", MapId = 1 }, bag, AppFiles.Clone(Recipes)));
        }
        public Task Delay(int ms, CancellationToken token) => Task.CompletedTask;
        public Task<ActionResult> Send(string kind, string[] args, CraftingSample expected, CancellationToken token)
        {
            Sent.Add(kind);
            switch (kind)
            {
                case "Refine": Sword.RefineLevel++; break;
                case "Embed": Sword.EmbeddedCount++; Bag.SoulStones[0].Count--; break;
                default:
                    foreach (var m in Recipes.First(r => r.Id == int.Parse(args[1])).Materials) Bag.AllItems.First(i => i.Id == m.Id).Count -= m.Count;
                    Sword.EngravedProperties = [new AssistantEquipmentProperty { Id = 5, Value1 = EngraveValues.Dequeue() }];
                    break;
            }
            signature++;
            return Task.FromResult(ActionResult.Done());
        }
    }

    static AssistantEngraveRecipe Recipe(int id, int material) => new()
    {
        Id = id, Name = "配方 " + id, EquipMask = 1, MinimumEquipmentLevel = 10, MaximumEquipmentLevel = 100,
        Materials = [new AssistantEngraveMaterial { Id = material, Count = 2 }],
        Attributes = [new AssistantEngraveAttribute { Id = 5, Name = "攻击" }]
    };

    static string Run(Forge forge, string kind, CraftSettings settings)
    {
        var status = "";
        new CraftingRunner(forge, s => status = s).Run(kind, settings, CancellationToken.None).Wait();
        return status;
    }

    [Fact]
    public void RefineRunsUntilTheTargetLevel()
    {
        var forge = new Forge();
        var status = Run(forge, "精炼", new CraftSettings { TargetLevel = 3, RefineEquipment = [CraftItemRef.From(forge.Sword)] });
        Assert.Equal(3, forge.Sword.RefineLevel);
        Assert.Equal("精炼完成 · 1 件／3 次", status);
    }

    [Fact]
    public void FusionStopsWhenTheSocketsAreFull()
    {
        var forge = new Forge();
        var order = new CraftEmbedOrder { Equipment = CraftItemRef.From(forge.Sword), Stone = CraftItemRef.From(forge.Bag.SoulStones[0]), Count = 5 };
        Assert.Equal("融合完成 · 2 次", Run(forge, "融合", new CraftSettings { EmbedOrders = [order] }));
        Assert.Equal(7, forge.Bag.SoulStones[0].Count);
    }

    [Theory]
    [InlineData(new[] { 10, 45, 50 }, 2, "条件达标")]
    [InlineData(new[] { 10, 20, 30, 99 }, 3, "达到次数上限")]
    public void EngravingStopsOnAMatchOrAtTheAttemptLimit(int[] values, int attempts, string end)
    {
        var forge = new Forge();
        foreach (var value in values) forge.EngraveValues.Enqueue(value);
        var order = new CraftEngraveOrder { Equipment = CraftItemRef.From(forge.Sword), RecipeId = 7001, MaximumAttempts = 3,
            Conditions = [new CraftCondition { All = [new CraftCriterion { Keyword = "攻击", Minimum = 40 }] }] };
        string last = "";
        new CraftingRunner(forge, s => { if (s.StartsWith("青铜剑")) last = s; }).Run("雕刻", new CraftSettings { EngraveOrders = [order] }, CancellationToken.None).Wait();
        Assert.Equal(attempts, forge.Sent.Count);
        Assert.Equal("青铜剑 · " + end, last);
        Assert.Equal(10 - 2 * attempts, forge.Bag.AllItems[0].Count);
    }

    [Fact]
    public void ARecordedEngraveIsMatchedToTheOneFittingRecipe()
    {
        var forge = new Forge();
        forge.Recipes.Add(Recipe(7002, 3002));
        forge.Bag.AllItems.Add(new AssistantInventoryItem { Id = 3002, Position = 7, Count = 10 });
        forge.EngraveValues.Enqueue(33);
        var before = forge.Read(CancellationToken.None).Result;
        forge.Send("Engrave", ["1001", "7001"], before, CancellationToken.None).Wait();
        var after = forge.Read(CancellationToken.None).Result;
        Assert.True(DragonCraftingLogic.TryInferRecordedEngrave(before.Inventory, after.Inventory, after.Recipes, out var gear, out var recipe));
        Assert.Equal((1001, 7001), (gear.Id, recipe.Id));
        Assert.False(DragonCraftingLogic.TryInferRecordedEngrave(before.Inventory, before.Inventory, after.Recipes, out _, out _));
    }
}
