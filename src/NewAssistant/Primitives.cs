/*
 * Small shared value types and helpers: action results, 3D positions, lenient parsing of numbers
 * and yes/no words from script text, entity, item and skill records, and JSON file storage.
 * AppFiles holds the one piece of shared state, the instance set through UseInstance. That
 * instance decides InstanceNumber and the User path, which fall back to 1 and a "user-data" folder
 * under the base directory until it is set. All JSON reading, saving and cloning go through the
 * single Json options object.
 */
namespace NewAssistant;
using System.Text.Json;

public record ActionResult(ResultCode Code, string Message)
{
    /// <summary>
    /// Canceled also counts as success, so only the other codes make Ok false.
    /// </summary>
    public bool Ok => Code is ResultCode.Completed or ResultCode.Canceled;
    public static ActionResult Done(string s = "完成") => new(ResultCode.Completed, s);
    public static ActionResult Missing(string s) => new(ResultCode.Unsupported, s);
}
public record Vec(double X = 0, double Y = 0, double Z = 0)
{
    public double Distance(Vec v) => Math.Sqrt(Math.Pow(X - v.X, 2) + Math.Pow(Y - v.Y, 2) + Math.Pow(Z - v.Z, 2));
    /// <summary>
    /// Each coordinate must be finite and below 100000 in magnitude, so a single NaN or a value of
    /// 100000 fails the whole vector.
    /// </summary>
    public bool Valid => new[] { X, Y, Z }.All(x => double.IsFinite(x) && Math.Abs(x) < 100000);
    /// <summary>
    /// Y is printed last, so Vec(1, 2, 3) shows as "1.0 / 3.0 / 2.0".
    /// </summary>
    public override string ToString() => $"{X:0.0} / {Z:0.0} / {Y:0.0}";
    /// <summary>
    /// The second argument goes to Z and the third to Y, so Legacy("1", "2", "3") yields X=1, Y=3,
    /// Z=2, which ToString shows as "1.0 / 2.0 / 3.0"; Parse throws on bad text.
    /// </summary>
    public static Vec Legacy(string x, string y, string z) => new(Num.Parse(x), Num.Parse(z), Num.Parse(y));
}
public static class Num
{
    /// <summary>
    /// Invariant culture means "1.5" always reads as one and a half whatever the machine locale;
    /// this throws on text that is not a number.
    /// </summary>
    public static double Parse(string x) => double.Parse(x.Trim(), System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// Null, blank, unparsable, infinite or NaN text all return fallback instead of throwing.
    /// </summary>
    public static double Get(string x, double fallback = 0) => double.TryParse(x?.Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var n) && double.IsFinite(n) ? n : fallback;
    /// <summary>
    /// The cast truncates toward zero: "3.9" gives 3 and "-2.7" gives -2.
    /// </summary>
    public static int Int(string x, int fallback = 0) => (int)Get(x, fallback);
    /// <summary>
    /// Only these exact strings count as yes; anything else, including null or "true", is false.
    /// </summary>
    public static bool Yes(string x) => x is "真" or "是" or "1" or "开启" or "开" or "勾选";
    /// <summary>
    /// An unrecognised or empty operator falls through to exact equality, so Compare(1, "?", 1) is
    /// true.
    /// </summary>
    public static bool Compare(double a, string op, double b) => op switch { "大于" or ">" => a > b, ">=" or "大于等于" or "≥" => a >= b, "小于" or "<" => a < b, "<=" or "小于等于" or "≤" => a <= b, "!=" or "不等于" => a != b, _ => a == b };
}
public sealed class Entity { public int Id { get; set; } public int TemplateId { get; set; } public int Profession { get; set; } public string Name { get; set; } = ""; public string Kind { get; set; } = "怪物"; public Vec Position { get; set; } = new(); public double Hp { get; set; } = 1; public double MaxHp { get; set; } = 1; public bool Dead { get; set; } public int Faction { get; set; } public int ServerId { get; set; } public GuildRelation Relation { get; set; } public string GuildName { get; set; } = ""; public int CastingSkill { get; set; } public HashSet<int> States { get; set; } = []; }
public sealed class Item { public int Id { get; set; } public int Slot { get; set; } public int Count { get; set; } public int Durability { get; set; } = -1; public string Name { get; set; } = ""; public List<string> Properties { get; set; } = []; }
public sealed class Ability { public int Id { get; set; } public string Name { get; set; } = ""; public int Level { get; set; } = 1; public bool Learned { get; set; } = true; public bool Genie { get; set; } public int RuneColor { get; set; } public ulong Address { get; set; } public int SourceArray { get; set; } public int RemainingMs { get; set; } public int ManaCost { get; set; } public int ChiCost { get; set; } public int GenieIndex { get; set; } = -1; }

public sealed record ScriptChatMessage(int Channel, int SenderId, string Text, long AtMs);

public static class AppFiles
{
    private static InstallationInstance instance;

    public static string Root => AppContext.BaseDirectory;
    public static string Data => Path.Combine(Root, "data");
    /// <summary>
    /// This is 1 until an instance has been set.
    /// </summary>
    internal static int InstanceNumber => instance?.Number ?? 1;
    internal static void UseInstance(InstallationInstance value) => instance = value;
    public static string User
    {
        get
        {
            // The directory is created on every read, so callers always get a path that exists.
            var path = instance?.UserDirectory ?? Path.Combine(Root, "user-data");
            Directory.CreateDirectory(path);
            return path;
        }
    }
    /// <summary>
    /// A missing file, malformed JSON or a JSON null all return fallback, and the exception is
    /// swallowed.
    /// </summary>
    public static T Read<T>(string path, T fallback = default) { try { var value = JsonSerializer.Deserialize<T>(File.ReadAllText(path), Json); return value is null ? fallback : value; } catch { return fallback; } }
    public static void Save<T>(string path, T data)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // The text goes to a .tmp file first and is then moved over the target, so the target only
        // changes once the whole text has been written, as UTF-8 without a BOM.
        var tmp = path + ".tmp"; File.WriteAllText(tmp, JsonSerializer.Serialize(data, Json), new System.Text.UTF8Encoding(false)); File.Move(tmp, path, true);
    }
    /// <summary>
    /// This makes a deep copy by JSON round trip, so only what Json serializes survives.
    /// </summary>
    public static T Clone<T>(T value) => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value, Json), Json);
    public static string Text(string path)
    {
        var bytes = File.ReadAllBytes(path);
        // The bytes FF FE mark UTF-16 little-endian, and those two bytes are skipped.
        if (bytes.Length >= 2 && bytes[0] == 0xff && bytes[1] == 0xfe) return System.Text.Encoding.Unicode.GetString(bytes, 2, bytes.Length - 2);
        // Strict UTF-8 decoding throws on invalid bytes, which sends the text to code page 936
        // instead; a leading BOM is trimmed.
        try { return new System.Text.UTF8Encoding(false, true).GetString(bytes).TrimStart('\uFEFF'); } catch { return System.Text.Encoding.GetEncoding(936).GetString(bytes); }
    }
    /// <summary>
    /// Names match case-insensitively, public fields are included, enums are written as names, and
    /// relaxed escaping writes non-ASCII text as-is. The object is shared and mutable, so any
    /// change affects every call.
    /// </summary>
    public static JsonSerializerOptions Json = new() { WriteIndented = true, PropertyNameCaseInsensitive = true, IncludeFields = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping, Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() } };

}
