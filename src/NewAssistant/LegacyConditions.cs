/*
 * Decides legacy script condition commands against the current state of a `RuntimeContext`, and
 * turns legacy wait commands into predicates over later `Snapshot`s. `Evaluate` switches on the
 * command name and reads positional parameters through small local helpers. It returns false for
 * names it does not handle, and otherwise returns true with the branch decision in `result` and
 * the jump target in `target`. `Wait` builds a predicate instead of deciding now. Most predicates
 * also require the matching `Known` flag, so they stay false until that data has been read.
 */
namespace NewAssistant;

using System.IO;

internal static class LegacyConditions
{
    /// <summary>
    /// Built by splitting on single spaces, so each name must contain no space and duplicates
    /// collapse.
    /// </summary>
    internal static readonly HashSet<string> Extra =new(
        "等待坐标 坐标范围ID怪物数量跳转 坐标范围名称怪物数量跳转 ID怪物距离跳转 范围内队伍人数跳转 队长跳转 队长ID跳转 玩家跳转 文本数量跳转 任务杀怪数量跳转 物品描述跳转 装备描述跳转 等待目标距离小于 等待周围怪物数量小于 等待背包满".Split(' '));

    internal static bool Evaluate(string n,string[] p,RuntimeContext c,out bool result,out string target,long chatSince=0)
    {
        // `target` defaults to the last parameter, or "" when there are none; only the chat case
        // replaces it.
        result=false; target=p.LastOrDefault()??"";var s=c.State;
        // `A` returns the fallback for a missing index instead of throwing, so short parameter
        // lists read as empty text.
        string A(int i,string f="")=>p.ElementAtOrDefault(i)??f;
        double D(int i,double fallback=0)=>Num.Get(A(i),fallback);
        void R(string key)=>LegacyExpressions.Require(s,key);
        // `op` and `right` are parameter indexes: the operator text and the number to compare
        // against.
        bool Cmp(double value,int op,int right)=>LegacyExpressions.Number(value,A(op),D(right));

        // Only the six existence words are accepted; anything else throws rather than reading as
        // false.
        bool Exists(bool actual,string expected)=>expected switch{"存在" or "是" or "有"=>actual,"不存在" or "否" or "无"=>!actual,_=>throw new InvalidDataException("存在条件需要存在/不存在："+expected)};
        switch(n)
        {
            // `MatchBranch` takes two parameters (name, target) or three (name, flag, target), and
            // throws on any other count.
            case "角色名跳转":R("Name");result=MatchBranch(s.Name==A(0),p);break;
            // Profession indexes 0 to 17 are accepted; any other value throws.
            case "职业跳转" or "判断职业":R("Role");var cls=CommandRouter.Profession(A(0));if(cls<0||cls>=18)throw new InvalidDataException("无法识别职业："+A(0));result=MatchBranch(s.Profession==cls,p);break;
            case "战斗状态跳转":R("Role");result=Exists(s.Fighting,A(0));break;
            case "任务跳转":R("Tasks");var questId=PositiveId(A(0),"任务");var questFlag=A(1);if(!(questFlag is "存在" or "不存在"))throw new NotSupportedException("任务跳转只核对了存在／不存在，完成标志尚未适配");result=Exists(s.Tasks.ContainsKey(questId),A(1));break;
            // A numeric first parameter compares the map ID; otherwise it matches the map name, or
            // a region name when regions are known.
            case "地图跳转" or "地图ID跳转":R("Map");if(int.TryParse(A(0),out var mapId))result=s.MapId==mapId;else{R("MapName");result=s.MapName==A(0)||s.Known.Contains("Regions")&&s.RegionNames.Contains(A(0));}break;
            // With three or more parameters, p[1] above 100 compares raw HP, otherwise percent:
            // ["<","500",t] tests Hp<500, ["<","50",t] tests HpPercent<50. With fewer, "30%" tests
            // HpPercent<30.
            case "血量跳转":R("Hp");result=p.Length>=3?Cmp(D(1)>100?s.Hp:s.HpPercent,0,1):s.HpPercent<Num.Get(A(0).TrimEnd('%'),0);break;
            // A missing target leaves `result` false but still reports the command as handled.
            // Example: Hp 300, MaxHp 1000, threshold 50 gives 30 percent, which is below 50.
            case "目标血量跳转":R("TargetHp");var targetEntity=s.Entities.FirstOrDefault(e=>e.Id==s.TargetId);if(targetEntity==null)break;double threshold=p.Length>=3?D(1):Num.Get(A(0).TrimEnd('%'),0);double targetHp=threshold<=100&&targetEntity.MaxHp>0?targetEntity.Hp*100/targetEntity.MaxHp:targetEntity.Hp;result=p.Length>=3?LegacyExpressions.Number(targetHp,A(0),threshold):targetHp<threshold;break;
            case "状态跳转":R("States");result=Exists(s.States.Contains(CommandRouter.StateId(A(0))),A(1));break;
            // With three or more parameters, p[1] is an existence flag applied to the
            // found/not-found outcome.
            case "任务物品存在跳转":R("TaskInventory");result=s.TaskItems.Any(i=>i.Count>0&&RuntimeContext.Match(i.Name,A(0),i.Id));if(p.Length>=3)result=Exists(result,A(1));break;
            case "任务物品数量跳转":R("TaskInventory");result=Cmp(s.TaskItems.Where(i=>RuntimeContext.Match(i.Name,A(0),i.Id)).Sum(i=>i.Count),1,2);break;
            // Kill progress is keyed by quest ID; the first counter is compared, or 0 when the
            // quest has none.
            case "任务杀怪数量跳转":R("TaskProgress");result=Cmp(s.TaskKills.GetValueOrDefault(Num.Int(A(0)))?.FirstOrDefault()??0,1,2);break;
            case "NPC存在跳转":R("Monsters");result=c.FindEntity(A(0),"NPC")!=null;break;
            case "地面物品存在跳转":result=c.FindEntity(A(0),"掉落")!=null;break;
            // Leaving out the distance makes it unbounded, so any matching player counts.
            case "玩家跳转":R("Players");result=Exists(s.Entities.Any(e=>e.Kind=="玩家"&&RuntimeContext.Match(e.Name,A(0),e.Id)&&e.Position.Distance(s.Position)<=D(1,double.MaxValue)),A(2));break;
            // With no live match, the minimum is +infinity, so a "less than" test fails.
            case "ID怪物距离跳转":R("Monsters");var dists=s.Entities.Where(e=>e.Kind=="怪物"&&Alive(e)&&RuntimeContext.Match(e.Name,A(0),e.Id,e.TemplateId)).Select(e=>e.Position.Distance(s.Position));result=Cmp(dists.DefaultIfEmpty(double.PositiveInfinity).Min(),1,2);break;
            // Parameters: x, y, z, radius, name or ID, operator, count.
            case "坐标范围ID怪物数量跳转" or "坐标范围名称怪物数量跳转":R("Monsters");var center=Vec.Legacy(A(0),A(1),A(2));result=Cmp(s.Entities.Count(e=>e.Kind=="怪物"&&Alive(e)&&RuntimeContext.Match(e.Name,A(4),e.Id,e.TemplateId)&&e.Position.Distance(center)<=D(3)),5,6);break;
            case "队长跳转":R("Team");result=Exists(s.TeamLeaderId==s.RoleId,A(0));break;
            case "队长ID跳转":R("Team");result=Exists(s.TeamLeaderId==Num.Int(A(1)),A(0));break;
            // The role always counts itself; a member without a known position is not counted.
            case "范围内队伍人数跳转":R("Team");result=Cmp(s.Team.Count(id=>id==s.RoleId||s.TeamPositions.TryGetValue(id,out var q)&&q.Distance(s.Position)<=D(0)),1,2);break;
            case "文本数量跳转":
                var countedText=A(1);
                // Counts literal, non-overlapping occurrences: "aa" in "aaaa" is 2.
                result=Cmp(countedText.Length==0?throw new InvalidDataException("计数文本不能为空"):
                    System.Text.RegularExpressions.Regex.Matches(A(0),System.Text.RegularExpressions.Regex.Escape(countedText)).Count,2,3);break;
            case "物品描述跳转":R("ItemDescriptions");result=Exists(s.Items.Where(i=>RuntimeContext.Match(i.Name,A(0),i.Id)).Any(i => i.Properties.Any(t => t.Contains(A(1)))),A(2));break;
            case "装备描述跳转":R("Equipment");result=Exists(s.Equipment.Where(i=>i.Slot==Num.Int(A(0))).Any(i => i.Properties.Any(t => t.Contains(A(1)))),A(2));break;
            // An empty slot throws instead of comparing a default durability.
            case "装备持久跳转":R("EquipmentDurability");var eq=s.Equipment.FirstOrDefault(i=>i.Slot==Num.Int(A(0)))??throw new InvalidDataException("装备槽没有已读取装备："+A(0));result=Cmp(eq.Durability,1,2);break;
            // A sender that is not a known entity gives a null distance, which fails the lifted
            // `<=` comparison. With fewer than four parameters the command is reported as
            // unhandled.
            case "聊天信息跳转":if(p.Length>=4){R("Chat");result=s.ChatMessages.Any(m=>m.AtMs>=chatSince&&m.Channel==LegacyScriptCommands.Channel(A(0))&&RuntimeContext.Match(m.Text,A(2))&&s.Entities.FirstOrDefault(e=>e.Id==m.SenderId)?.Position.Distance(s.Position)<=D(1));target=A(3);}else return false;break;
            default:return false;
        }
        return true;
    }
    /// <summary>
    /// Tests for the same six words that `Exists` and `MatchBranch` accept.
    /// </summary>
    internal static bool IsMatchFlag(string value)=>value is"存在"or"是"or"有"or"不存在"or"否"or"无";

    internal static bool Alive(Entity e)=>!e.Dead;

    private static bool MatchBranch(bool matched,string[] args)=>args.Length switch
    {
        2=>matched,
        3 when args[1]is"存在"or"是"or"有"=>matched,
        3 when args[1]is"不存在"or"否"or"无"=>!matched,
        _=>throw new InvalidDataException("条件需要名称／跳转目标，或名称／是或否／跳转目标")
    };
    /// <summary>
    /// Rejects non-numeric, zero and negative IDs with a message prefixed by `context`.
    /// </summary>
    private static int PositiveId(string value,string context)
    {
        if(!int.TryParse(value,out var id)||id<=0)throw new InvalidDataException(context+"需要正整数 ID："+value);
        return id;
    }
    
    /// <summary>
    /// Returns false with a null predicate for an unknown name. Otherwise the predicate reads the
    /// snapshot it is given, not `c.State`.
    /// </summary>
    internal static bool Wait(string n,string[] p,RuntimeContext c,out Func<Snapshot,bool>? predicate)
    {
        predicate=null;var s=c.State;string A(int i,string f="")=>p.ElementAtOrDefault(i)??f;
        switch(n)
        {
            case "等待地图" or "等待地图ID":
                // Only the name form requires `MapName` up front; the ID form just waits for `Map`
                // to become known.
                if(int.TryParse(A(0),out var map))predicate=s=>s.Known.Contains("Map")&&s.MapId==map;else{LegacyExpressions.Require(s,"MapName");predicate=s=>s.Known.Contains("MapName")&&(s.MapName==A(0)||s.Known.Contains("Regions")&&s.RegionNames.Contains(A(0)));}
                return true;
            case "等待坐标":
                // Tolerance defaults to 3 units.
                var arrival=Vec.Legacy(A(0),A(1),A(2));var tolerance=Num.Get(A(3),3);predicate=s=>s.Known.Contains("Position")&&s.Position.Distance(arrival)<=tolerance;return true;
            case "等待周围无怪":
                var radius=Num.Get(A(0),double.MaxValue);predicate=s=>s.Known.Contains("Monsters")&&!s.Entities.Any(e=>e.Kind=="怪物"&&Alive(e)&&e.Position.Distance(s.Position)<=radius);return true;
            case "等待怪物出现":
                // Exactly one non-blank parameter is required.
                if(p.Length!=1||string.IsNullOrWhiteSpace(A(0)))throw new InvalidDataException("等待怪物出现需要一个已核对的怪物名称或 ID 参数");
                predicate=s=>s.Known.Contains("Monsters")&&s.Entities.Any(e=>e.Kind=="怪物"&&!e.Dead&&RuntimeContext.Match(e.Name,A(0),e.Id,e.TemplateId));return true;
            case "等待怪物死亡":
                // With no name, the target ID is captured now, so the wait ends when that monster
                // dies or disappears, even if the target changes.
                var name=A(0);var id=s.TargetId;predicate=s=>s.Known.Contains("Monsters")&&!s.Entities.Any(e=>e.Kind=="怪物"&&!e.Dead&&(name.Length>0?RuntimeContext.Match(e.Name,name,e.Id,e.TemplateId):e.Id==id));return true;
            case "等待周围怪物数量小于":
                // Defaults: range 60, amount 1. With amount 1 the wait lasts until no live monster
                // is within range.
                var range=Num.Get(A(0),60);var amount=Num.Int(A(1),1);predicate=s=>s.Known.Contains("Monsters")&&s.Entities.Count(e=>e.Kind=="怪物"&&!e.Dead&&e.Position.Distance(s.Position)<=range)<amount;return true;
            case "等待目标距离小于":
                // Uses a strict less-than and no `Known` check; it stays false while there is no
                // target entity.
                var gap=Num.Get(A(0),5);predicate=s=>{var e=s.Entities.FirstOrDefault(e=>e.Id==s.TargetId);return e!=null&&e.Position.Distance(s.Position)<gap;};return true;
            case "等待队员到齐":
                // Members without a known position keep the wait open; the role itself is exempt.
                var distance=Num.Get(A(0),50);predicate=s=>s.TeamKnown&&s.Team.All(id=>id==s.RoleId||s.TeamPositions.TryGetValue(id,out var q)&&q.Distance(s.Position)<=distance);return true;
            case "等待背包满":
                predicate=s=>s.Known.Contains("FreeSlots")&&s.FreeSlots==0;return true;
            case "等待任务消失":
                var quest=PositiveId(A(0),"任务");predicate=s=>s.Known.Contains("Tasks")&&!s.Tasks.ContainsKey(quest);return true;
            case "等待背包物品出现":
                if(string.IsNullOrWhiteSpace(A(0)))throw new InvalidDataException("缺少背包物品名称或 ID");
                predicate=s=>s.Known.Contains("Inventory")&&s.Items.Any(i=>i.Count>0&&RuntimeContext.Match(i.Name,A(0),i.Id));return true;
            case "等待失去目标":predicate=s=>s.Known.Contains("Role")&&s.TargetId==0;return true;
            case "等待选中目标":predicate=s=>s.Known.Contains("Role")&&s.TargetId!=0;return true;
            default:return false;
        }
    }
}
