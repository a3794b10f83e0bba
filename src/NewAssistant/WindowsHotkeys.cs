/*
 * Manages the global hotkeys that start and stop automatic fighting in the bound game window
 * through the Win32 hotkey API. FightHotkeySettings holds a key and modifier bits (1 Alt, 2 Ctrl,
 * 4 Shift) and validates them; FightHotkeyRegistration keeps one key registered on a window only
 * while in scope, retrying failures no sooner than 150 ms apart. GameWindowHotkeys pairs that
 * toggle with a fixed F12 stop key and maps incoming hotkey messages to actions, while
 * FightHotkeyEditor edits the key.
 */
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace NewAssistant;

public sealed class FightHotkeySettings {
  /// <summary>
  /// F1 to F24 except F12, then A–Z, 0–9 and seven navigation keys: 66 choices in all.
  /// </summary>
  internal static readonly Keys[] Choices = [.. Enumerable.Range(0x70, 24)
    .Select(x => (Keys)x).Where(x => x != Keys.F12)
    .Concat(Enumerable.Range('A', 26).Select(x => (Keys)x))
    .Concat(Enumerable.Range('0', 10).Select(x => (Keys)x))
    .Concat([Keys.Space, Keys.Home, Keys.End, Keys.Insert, Keys.Delete,
      Keys.PageUp, Keys.PageDown])];
  public int KeyCode { get; set; } = (int)Keys.F10;
  public int Modifiers { get; set; }

  internal string Error() {
    if ((Keys)KeyCode == Keys.F12) return "F12 保留给全部停止，请选择其他按键";
    if (!Choices.Contains((Keys)KeyCode)) return "请选择一个主按键";
    // Empty means valid; any modifier bit besides 1, 2 and 4, such as 8, is rejected.
    return (Modifiers & ~7) == 0 ? "" : "组合键支持 Ctrl、Alt、Shift";
  }

  /// <summary>
  /// Digit keys print as the bare digit, so Keys.D7 shows as 7; other keys use their enum name.
  /// </summary>
  internal static string KeyName(Keys key) =>
    key switch {
      >= Keys.D0 and <= Keys.D9 => ((int)key - (int)Keys.D0).ToString(),
      Keys.Space => "空格",
      Keys.PageUp => "PageUp",
      Keys.PageDown => "PageDown",
      _ => key.ToString()
    };

  internal string Label => ((Modifiers & 2) != 0 ? "Ctrl + " : "")
    + ((Modifiers & 1) != 0 ? "Alt + " : "")
    + ((Modifiers & 4) != 0 ? "Shift + " : "")
    + KeyName((Keys)KeyCode);

  internal bool Same(FightHotkeySettings? other) =>
    other is not null && KeyCode == other.KeyCode && Modifiers == other.Modifiers;

  /// <summary>
  /// The hotkey message parameter has the virtual key in the high word and modifiers in the low
  /// word: 0x790002 matches F10 with Ctrl.
  /// </summary>
  internal bool Matches(long message) =>
    ((message >> 16) & 0xFFFF) == KeyCode && (message & 0xFFFF) == Modifiers;
}

internal sealed class WindowsHotkeys : IHotkeyBackend {
  const uint NoRepeat = 0x4000;
  [DllImport("user32.dll", SetLastError = true)]
  static extern bool RegisterHotKey(nint window, int id, uint modifiers, uint key);
  [DllImport("user32.dll")]
  static extern bool UnregisterHotKey(nint window, int id);

  public string Error { get; private set; } = "";

  public bool Register(nint window, int id, FightHotkeySettings key) {
    bool ok = RegisterHotKey(
      window, id, (uint)key.Modifiers | NoRepeat, (uint)key.KeyCode);
    Error = ok ? ""
      : $"快捷键被占用或不可注册（{Marshal.GetLastWin32Error()}），请更换组合键";
    return ok;
  }

  public void Unregister(nint window, int id) => UnregisterHotKey(window, id);
}

internal sealed class ForegroundChanges : IDisposable {
  const uint ForegroundEvent = 3;
  const uint OutOfContext = 0;
  delegate void Callback(nint hook, uint kind, nint window, int obj, int child, uint thread, uint time);

  readonly Callback callback;
  nint hook;
  bool disposed;

  [DllImport("user32.dll")]
  static extern nint SetWinEventHook(
    uint first, uint last, nint module, Callback callback, uint pid, uint thread, uint flags);

  [DllImport("user32.dll")]
  static extern bool UnhookWinEvent(nint hook);

  internal ForegroundChanges(Action changed) {
    // The delegate lives in a field so it stays reachable while native code may call it; the flag
    // drops events arriving after Dispose.
    callback = (_, _, _, _, _, _, _) => { if (!disposed) changed(); };
    hook = SetWinEventHook(
      ForegroundEvent, ForegroundEvent, 0, callback, 0, 0, OutOfContext);
  }

  public void Dispose() {
    disposed = true;
    if (hook == 0) return;
    UnhookWinEvent(hook);
    hook = 0;
  }
}

internal sealed class FightHotkeyRegistration : IDisposable {
  readonly IHotkeyBackend backend;
  readonly Func<long> clock;
  readonly int firstId;
  nint window;
  bool active;
  int id, nextId;
  long retryAt;

  internal FightHotkeySettings Current { get; private set; }
  internal bool Registered { get; private set; }
  internal bool Active => active;
  internal string Error { get; private set; } = "";

  internal FightHotkeyRegistration(
    FightHotkeySettings initial, IHotkeyBackend? native = null,
    Func<long>? monotonicClock = null, int firstMessageId = 0x2000) {
    backend = native ?? new WindowsHotkeys();
    clock = monotonicClock ?? (() => Environment.TickCount64);
    firstId = nextId = firstMessageId;
    Current = AppFiles.Clone(initial);
  }

  internal void Attach(nint handle) {
    // Drops any registration on the previous window; retryAt 0 lets the next in-scope call
    // register at once.
    Release();
    window = handle;
    retryAt = 0;
  }

  internal void Scope(bool enabled) {
    bool wasActive = active;
    active = enabled;
    if (!enabled) {
      Release();
      // Error is cleared only on leaving scope, so a message set while inactive, such as a
      // rejected Apply, stays.
      if (wasActive) Error = "";
      return;
    }
    if (!wasActive) retryAt = 0;
    if (!Registered && clock() >= retryAt) RegisterCurrent();
  }

  int AllocateId() {
    int result = nextId;
    // Ids cycle through 0x1000 values: with first id 0x2000, 0x2FFF is followed by 0x2000, so each
    // attempt gets a fresh id.
    nextId = nextId == firstId + 0xFFF ? firstId : nextId + 1;
    return result;
  }

  bool RegisterCurrent() {
    if (window == 0) return false;
    retryAt = clock() + 150;
    int candidate = AllocateId();
    Registered = backend.Register(window, candidate, Current);
    if (Registered) id = candidate;
    Error = Registered ? "" : backend.Error;
    return Registered;
  }

  internal bool Apply(FightHotkeySettings replacement) {
    string problem = replacement.Error();
    if (problem.Length > 0) {
      Error = problem;
      return false;
    }
    // Same key: out of scope or already registered means nothing to do; in scope but unregistered
    // retries now, ignoring retryAt.
    if (replacement.Same(Current)) {
      if (!active || Registered) {
        Error = "";
        return true;
      }
      return RegisterCurrent();
    }
    if (active && window != 0) {
      int candidate = AllocateId();
      // The new key is registered before the old one is released, so on failure the old key stays
      // active and Current is unchanged, as Status reports.
      if (!backend.Register(window, candidate, replacement)) {
        Error = backend.Error;
        return false;
      }
      if (Registered) backend.Unregister(window, id);
      id = candidate;
      Registered = true;
    }
    // Out of scope only the setting changes; the next Scope(true) registers it.
    Current = AppFiles.Clone(replacement);
    Error = "";
    retryAt = 0;
    return true;
  }

  /// <summary>
  /// The id must be the one last registered, so a message carrying an id from an earlier attempt is
  /// ignored.
  /// </summary>
  internal bool Accepts(int messageId, long message) =>
    active && Registered && id == messageId && Current.Matches(message);

  internal string Status => Error.Length > 0
    ? Error + (Registered ? "；原快捷键 " + Current.Label + " 继续生效" : "")
    : !Registered ? Current.Label + " · 切回已绑定的游戏窗口后生效"
    : Current.Label + " · 按一次启动，再按一次停止自动挂机";

  void Release() {
    if (Registered && window != 0) backend.Unregister(window, id);
    Registered = false;
  }

  public void Dispose() {
    Release();
    window = 0;
    active = false;
  }
}

internal sealed class GameWindowHotkeys : IDisposable {
  readonly Func<bool> inScope;
  readonly FightHotkeyRegistration stop;
  nint window;

  internal GameWindowHotkeys(
    FightHotkeySettings settings, Func<bool> inScope,
    IHotkeyBackend? backend = null, Func<long>? clock = null) {
    this.inScope = inScope;
    var native = backend ?? new WindowsHotkeys();
    // Fight ids start at 0x2000 and stop ids at 0x3000; each cycles within 0x1000 values, so the
    // two never share an id.
    Fight = new FightHotkeyRegistration(settings, native, clock, 0x2000);
    stop = new FightHotkeyRegistration(
      new FightHotkeySettings { KeyCode = (int)Keys.F12 },
      native, clock, 0x3000);
  }

  internal FightHotkeyRegistration Fight { get; }
  internal string StopStatus => stop.Registered ? "F12 停止"
    : stop.Active ? "F12 未注册，请使用停止按钮" : "F12 在已绑定的游戏窗口生效";

  internal void Attach(nint handle) {
    // Leaving scope first unregisters both keys from the old window before the handle changes.
    SetScope(false);
    window = handle;
    Fight.Attach(handle);
    stop.Attach(handle);
  }

  internal void RefreshScope() => SetScope(window != 0 && inScope());

  internal GameWindowHotkeyAction Resolve(int messageId, long message) {
    // Scope is rechecked on every message; with no window or out of scope the keys are released
    // and nothing fires.
    if (window == 0 || !inScope()) {
      SetScope(false);
      return GameWindowHotkeyAction.None;
    }
    if (stop.Accepts(messageId, message)) return GameWindowHotkeyAction.Stop;
    return Fight.Accepts(messageId, message) ? GameWindowHotkeyAction.ToggleFight
      : GameWindowHotkeyAction.None;
  }

  void SetScope(bool enabled) {
    Fight.Scope(enabled);
    stop.Scope(enabled);
  }

  public void Dispose() {
    window = 0;
    stop.Dispose();
    Fight.Dispose();
  }
}

internal sealed class FightHotkeyEditor : UserControl {
  readonly CheckBox ctrl = Ui.Check("Ctrl", false), alt = Ui.Check("Alt", false),
    shift = Ui.Check("Shift", false);
  readonly ComboBox key = Ui.Combo(FightHotkeySettings.Choices.Select(
    FightHotkeySettings.KeyName), 0, 105);
  readonly Label status = new() {
    AutoSize = false, Height = 28, Dock = DockStyle.Top,
    Padding = new Padding(4, 2, 0, 0)
  };

  internal FightHotkeyEditor(FightHotkeySettings value, Action apply) {
    Dock = DockStyle.Top;
    Height = 83;
    Padding = new Padding(12, 4, 12, 3);
    BackColor = Color.White;
    // Restore loads a default setting, F10 with no modifiers, and applies it at once.
    var row = Ui.Row(
      Ui.Label("快捷键 / KEY", 110), ctrl, alt, shift,
      key, Ui.Button("应用快捷键", apply),
      Ui.Button("恢复 F10", () => { LoadValue(new()); apply(); }));
    Controls.Add(status);
    Controls.Add(row);
    LoadValue(value);
  }

  internal void LoadValue(FightHotkeySettings value) {
    ctrl.Checked = (value.Modifiers & 2) != 0;
    alt.Checked = (value.Modifiers & 1) != 0;
    shift.Checked = (value.Modifiers & 4) != 0;
    // A key outside Choices gives index -1, which falls back to the first entry, F1.
    key.SelectedIndex = Math.Max(
      0, Array.IndexOf(FightHotkeySettings.Choices, (Keys)value.KeyCode));
  }

  internal FightHotkeySettings Value => new() {
    KeyCode = (int)FightHotkeySettings.Choices[Math.Max(0, key.SelectedIndex)],
    Modifiers = (ctrl.Checked ? 2 : 0) | (alt.Checked ? 1 : 0)
      | (shift.Checked ? 4 : 0)
  };

  internal void Observation(string text) => status.Text = text;
}
