/*
 * Cleans and combines route-recording script text. CleanMetadata keeps one recording header and
 * drops recording marker comments. WithoutGeneratedLoop strips a generated repeat loop, and
 * InsertionPoint finds where new steps go before such a loop. Join merges a new segment into
 * earlier text under one header before repeating it.
 */
namespace NewAssistant;

using System.Text.RegularExpressions;

internal static class RecordingDraft
{
    internal static string CleanMetadata(string text)
    {
        // Text without the recording header at its start, after an optional BOM, is returned
        // unchanged.
        if (!text.TrimStart('\uFEFF').StartsWith("// 路线录制 · 地图 ID ", StringComparison.Ordinal)) return text;
        // The lambda captures this flag, so only the first full header line survives and later
        // identical-format headers are dropped.
        var header = false;
        return string.Join("\n", text.TrimStart('\uFEFF').Replace("\r\n", "\n").Split('\n').Where(line =>
        {
            if (Regex.IsMatch(line, @"^// 路线录制 · 地图 ID [0-9]+$"))
            {
                if (header) return false;
                header = true;
            }
            return !Regex.IsMatch(line, @"^// (?:继续录制|暂停录制|开始录制|结束录制)$");
        }));
    }
    internal static string WithoutGeneratedLoop(string text)
    {
        text = ReadableRecordingCounter.Upgrade(text).Replace("\r\n", "\n");
        // Matches the loop tail: an increment of the counter, a less-than jump back to the label,
        // then a stop. The counter must be 循环次数 or the label plus _次数, e.g. label 录制_A with
        // counter 录制_A_次数.
        var loop = Regex.Match(text, @"(?m)^变量运算/(?<counter>循环次数|录制_[^/\n]+_次数)/加/1\n判断跳转/#\k<counter>#/小于/[0-9]+/(?<label>录制_[^/\n]+|循环起点[0-9]*)\n停止脚本(?:\n|\z)");
        if (!loop.Success || loop.Groups["counter"].Value != "循环次数" && loop.Groups["counter"].Value != loop.Groups["label"].Value + "_次数") return text;
        var start = $"设置变量/{loop.Groups["counter"].Value}/0\n[{loop.Groups["label"].Value}]\n";
        var reset = Regex.Match(text, Regex.Escape(start) + @"(?:地图ID跳转/[0-9]+/2\n停止脚本\n)?");
        // The reset block must come before the loop tail, otherwise nothing is removed.
        if (!reset.Success || reset.Index >= loop.Index) return text;
        // The later range is removed first so the reset block's index is still valid for the
        // second Remove.
        return text.Remove(loop.Index, loop.Length).Remove(reset.Index, reset.Length);
    }
    internal static int InsertionPoint(string text)
    {
        var loop = Regex.Match(text, @"(?m)^变量运算/(?:循环次数|录制_[^/\n]+_次数)/加/1");
        return loop.Success ? loop.Index : text.Length;
    }
    internal static string Join(string prefix, string segment, int count)
    {
        // With a prefix, the segment's own leading header is dropped so the prefix's header stays
        // the only one.
        if (!string.IsNullOrEmpty(prefix)) segment = Regex.Replace(segment.TrimStart('\uFEFF'), @"\A// 路线录制 · 地图 ID [0-9]+\r?\n", "");
        return ScriptQuickCommands.Repeat(CleanMetadata(string.IsNullOrEmpty(prefix) ? segment : prefix.TrimEnd() + "\n" + segment), count);
    }
}
