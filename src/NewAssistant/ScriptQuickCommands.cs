using System.Globalization;
using System.Text.RegularExpressions;
namespace NewAssistant;

/// <summary>Current loop iteration and the optional total count.</summary>
internal sealed record ScriptLoopProgress(int Current,int? Total);

internal static class ScriptQuickCommands
{
 /// <summary>Returns editable script text for the guided quick-command controls.</summary>
 internal static string Snippet(string command,decimal seconds=1m)=>command switch
 {
  "延迟"=>"延迟/"+seconds.ToString("0.###",CultureInfo.InvariantCulture),
  "开启自动挂机"=>"// 请先在自动挂机页设置攻击技能和怪物范围\n启动打怪",
  "关闭自动挂机"=>"关闭打怪",
  "检查战斗状态"=>"检查战斗状态",
  "一键拾取"=>"关闭打怪\n一键拾取/1",
  "普通拾取"=>"关闭打怪\n普通拾取/1",
  _=>throw new InvalidDataException("未知快捷指令")
 };
 /// <summary>Upgrades the obsolete unresolved teleport-item block to the item teleport command.</summary>
 internal static string UpgradeTransport(string text)=>Regex.Replace(text,@"(?m)^(?<indent>\s*)使用物品/59412\\?\r?\n// 待确认：待适配的带参数道具：59412，参数：(?<point>[0-9]+)\\?\r?\n弹出信息框/待适配的带参数道具：59412，参数：\k<point>\\?(?=\r?$)",
  match=>match.Groups["indent"].Value+$"道具传送/59412/{match.Groups["point"].Value}\n// 已合并旧版追电传送石记录\n// 传送参数已保留，等待地图指令保持原样");
 /// <summary>Replaces item pickup lines in recorded routes with the unified pickup.</summary>
 internal static string UpgradeRecordedPickup(string text)=>text.TrimStart('\uFEFF').StartsWith("// 路线录制 · 地图 ID ",StringComparison.Ordinal)?
  Regex.Replace(text,@"(?m)^拾取物品/[0-9]+\\?\r?$","普通拾取/1"):text;
 /// <summary>Wraps a route in an editable loop, or changes the existing editable count.</summary>
 internal static string Repeat(string text,int count)
 {
  // The range is checked before the recording check, so a bad count throws even for text that is
  // left unchanged.
  if(count<1||count>10000)throw new InvalidDataException("循环次数需要1至10000");
  if(!text.TrimStart('\uFEFF').StartsWith("// 路线录制 · 地图 ID ",StringComparison.Ordinal))return text;
  text=ReadableRecordingCounter.Upgrade(RecordedStartup.Upgrade(text));
  // If a loop already exists, only its number is replaced. This keeps the label and avoids nesting
  // a second loop.
  if(Regex.IsMatch(text,@"(?m)^(判断跳转/#循环次数#/小于/)[0-9]+(/[^\r\n]+)"))
   return Regex.Replace(text,@"(?m)^(判断跳转/#循环次数#/小于/)[0-9]+(/[^\r\n]+)",m=>m.Groups[1].Value+count+m.Groups[2].Value);
  if(count==1)return text;
  var lines=text.Replace("\r\n","\n").Split('\n');if(lines.Length<1)return text;
  var label=ReadableRecordingCounter.UniqueLabel(text);
  // A trailing 停止脚本 is removed so the body falls through to the counter, and one is added back
  // after the loop. With count 3, the counter runs 0, 1, 2 and the body runs three times.
  var body=Regex.Replace(string.Join('\n',lines.Skip(1)).TrimEnd(),@"(?m)^停止脚本\s*\z","").TrimEnd();
  // The recording header stays first so later calls still recognise the file. The output uses "\n"
  // line breaks.
  return lines[0]+$"\n设置变量/循环次数/0\n[{label}]\n{body}\n变量运算/循环次数/加/1\n判断跳转/#循环次数#/小于/{count}/{label}\n停止脚本\n";
 }
}
