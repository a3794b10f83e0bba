/*
 * Gives each running copy of the assistant in one installation its own numbered slot and user-data
 * directory, and lets an update go ahead only when no other copy holds a slot. A slot is a
 * slot-N.lock file kept open and byte-locked for the life of the instance, and holding it is what
 * marks a copy as running. The shared update.lock acts as a gate: Acquire holds it while picking a
 * slot, and AcquireUpdate hands it back still held, so no copy can start during an update.
 */
using System.Globalization;

namespace NewAssistant;

internal sealed class InstallationInstance : IDisposable {
  readonly FileStream slotLock;

  internal int Number { get; }
  internal string UserDirectory { get; }

  InstallationInstance(int number, string userDirectory, FileStream slotLock) {
    Number = number;
    UserDirectory = userDirectory;
    this.slotLock = slotLock;
  }

  internal static InstallationInstance Acquire(string installation) {
    string root = Path.Combine(installation, "user-data");
    string locks = LockDirectory(installation);
    // The gate is held only while a slot is chosen, so two copies starting together cannot take
    // the same number.
    using var gate = AcquireGate(locks);
    // The lowest free number wins: with slots 1 and 2 held, both are skipped as busy and slot 3 is
    // returned.
    for (int number = 1; ; number++) {
      FileStream candidate;
      try {
        candidate = OpenExclusive(
          Path.Combine(locks, SlotFile(number)), FileMode.OpenOrCreate);
      } catch (IOException exception) when (IsBusy(exception)) {
        // Only a held lock is skipped; any other I/O error ends the search and propagates.
        continue;
      }
      try {
        // Slot 1 uses user-data itself; slot 3 uses user-data/instances/3.
        string directory = number == 1 ? root : Path.Combine(
          root, "instances", number.ToString(CultureInfo.InvariantCulture));
        Directory.CreateDirectory(directory);
        return new InstallationInstance(number, directory, candidate);
      } catch {
        candidate.Dispose();
        throw;
      }
    }
  }

  internal static bool CanOfferUpdate(string installation, int ownSlot) {
    try {
      string locks = LockDirectory(installation);
      // Unlike AcquireUpdate this does not wait: a busy gate or denied access reports false.
      using var gate = OpenExclusive(
        Path.Combine(locks, "update.lock"), FileMode.OpenOrCreate);
      return !HasRunningInstance(locks, ownSlot);
    } catch (Exception exception)
        when (exception is IOException || exception is UnauthorizedAccessException) {
      return false;
    }
  }

  internal static IDisposable AcquireUpdate(string installation, int ownSlot) {
    string locks = LockDirectory(installation);
    // Waits up to two seconds for the gate; the caller owns it until the returned object is
    // disposed, and Acquire cannot succeed meanwhile.
    var gate = AcquireGate(locks);
    try {
      if (HasRunningInstance(locks, ownSlot))
        throw new IOException("请关闭同一目录中的其他助手窗口，再安装更新。");
      return gate;
    } catch {
      gate.Dispose();
      throw;
    }
  }

  static bool HasRunningInstance(string locks, int skipSlot) {
    foreach (string file in Directory.EnumerateFiles(locks, "slot-*.lock")) {
      // Skips the five-character slot- prefix; NumberStyles.None rejects signs and spaces, so
      // slot-3.lock gives 3 and slot--1.lock is ignored.
      if (!int.TryParse(Path.GetFileNameWithoutExtension(file).AsSpan(5),
          NumberStyles.None, CultureInfo.InvariantCulture, out int number)
          || number <= 0 || number == skipSlot) continue;
      try {
        // Opening succeeds only when no process holds the slot, and the handle closes at once;
        // FileMode.Open avoids recreating a file deleted after enumeration, which counts as not
        // running.
        using var _ = OpenExclusive(file, FileMode.Open);
      } catch (FileNotFoundException) {
      } catch (IOException exception) when (IsBusy(exception)) {
        return true;
      }
    }
    return false;
  }

  static string LockDirectory(string installation) => Directory.CreateDirectory(
    Path.Combine(installation, "user-data", ".instance-locks")).FullName;

  static string SlotFile(int number) =>
    "slot-" + number.ToString(CultureInfo.InvariantCulture) + ".lock";

  static FileStream AcquireGate(string directory) {
    string file = Path.Combine(directory, "update.lock");
    // Polls every 40 ms until 2000 ms of monotonic ticks pass, about 50 tries, then throws with
    // the busy error as inner exception.
    long deadline = Environment.TickCount64 + 2000;
    while (true) {
      try {
        return OpenExclusive(file, FileMode.OpenOrCreate);
      } catch (IOException exception) when (IsBusy(exception)) {
        if (Environment.TickCount64 >= deadline)
          throw new IOException(
            "此目录中的助手正在启动或更新，请稍后再试。", exception);
        Thread.Sleep(40);
      }
    }
  }

  /// <summary>
  /// Mono holds FileShare.None only inside one process, so the first byte is locked as well: that
  /// lock holds across processes, and a held one fails as a lock violation (33).
  /// </summary>
  static FileStream OpenExclusive(string file, FileMode mode) {
    var stream = new FileStream(file, mode, FileAccess.ReadWrite, FileShare.None);
    try {
      stream.Lock(0, 1);
      return stream;
    } catch {
      stream.Dispose();
      throw;
    }
  }

  static bool IsBusy(IOException error) {
    int code = error.HResult & 0xFFFF;
    return code is 32 or 33;
  }

  /// <summary>
  /// Closing the stream drops both the sharing and the byte lock, freeing this number for the next
  /// copy.
  /// </summary>
  public void Dispose() => slotLock.Dispose();
}
