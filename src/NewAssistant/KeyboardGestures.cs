using System.Windows.Forms;

namespace NewAssistant;

/// <summary>One recorded key press; Modifiers uses Alt 1, Ctrl 2, Shift 4 as FightHotkeySettings does.</summary>
internal sealed record RecordedKeyGesture(int Key, int Modifiers, long At)
{
    internal bool FightShortcut { get; init; }
    internal bool DuringFight { get; init; }

    /// <summary>"Ctrl+F10" or "Ctrl + Shift + 5": modifiers first, then exactly one key.</summary>
    internal static RecordedKeyGesture Parse(string text)
    {
        var parts = (text ?? "").Split('+').Select(part => part.Trim()).ToList();
        if (parts.Count == 0 || parts.Any(part => part.Length == 0)) throw new InvalidDataException("组合键格式无效：" + text);
        int modifiers = 0;
        foreach (var part in parts.Take(parts.Count - 1))
        {
            int bit = part.ToLowerInvariant() switch { "alt" => 1, "ctrl" or "control" => 2, "shift" => 4, _ => 0 };
            if (bit == 0 || (modifiers & bit) != 0) throw new InvalidDataException("未知或重复的修饰键：" + part);
            modifiers |= bit;
        }
        var name = parts[^1];
        Keys key = name.Length == 1 && char.IsDigit(name[0]) ? Keys.D0 + (name[0] - '0')
            : name == "空格" ? Keys.Space
            : Enum.TryParse(name, true, out Keys parsed) && int.TryParse(name, out _) == false && (parsed & Keys.Modifiers) == 0 ? parsed
            : throw new InvalidDataException("未知按键：" + name);
        if (key is Keys.ControlKey or Keys.ShiftKey or Keys.Menu or Keys.None) throw new InvalidDataException("组合键需要一个主按键：" + text);
        return new((int)key, modifiers, 0);
    }
}

/// <summary>
/// Turns raw key events into gestures: a gesture is one press of a non-modifier key, reported when
/// that key is released. Auto-repeated presses while it is held are not new gestures.
/// </summary>
internal sealed class KeyboardGestureAssembler
{
    private int pressedKey;
    private int pressedModifiers;
    private long pressedAt;

    internal void Reset() { pressedKey = 0; pressedModifiers = 0; pressedAt = 0; }

    internal RecordedKeyGesture? Feed(ushort key, bool released, long at, int modifiers)
    {
        if (IsModifier(key)) return null;
        if (!released)
        {
            // A repeat of the held key keeps the first press; another key replaces it.
            if (pressedKey == key) return null;
            pressedKey = key; pressedModifiers = modifiers; pressedAt = at;
            return null;
        }
        if (pressedKey != key) return null;
        var gesture = new RecordedKeyGesture(key, pressedModifiers, pressedAt);
        Reset();
        return gesture;
    }

    private static bool IsModifier(ushort key) => key is 16 or 17 or 18 or >= 160 and <= 165 or 91 or 92;
}
