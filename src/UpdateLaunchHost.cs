/*
 * Acts as a one-shot helper process that, given a launch-ticket JSON file, starts a downloaded
 * installer once the running app has gone away. Main loads and checks the ticket and records
 * progress in a status JSON beside it. It waits first for the parent PID and then for any listed
 * app process names to disappear, pauses briefly and rechecks expiry. It then re-verifies the
 * installer's size and SHA-256 before starting it through the shell. Every file it writes sits in
 * the ticket's own folder and is checked to lie inside it; failures become a status entry, an
 * optional warning box and a nonzero exit code.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal static class UpdateLaunchHost {
  /// <summary>
  /// Must equal the ticket's schemaVersion and is also written into every status file.
  /// </summary>
  private const int SchemaVersion = 1;
  /// <summary>
  /// These defaults apply only when the ticket omits the field; values the ticket does give are
  /// clamped by BoundedTimeout and BoundedStableDelay instead.
  /// </summary>
  private const int DefaultParentWaitMs = 45000;
  private const int DefaultProcessWaitMs = 45000;
  private const int DefaultStableDelayMs = 1000;

  /// <summary>
  /// Parsed ticket fields plus three paths derived from the ticket's location: TicketPath is the
  /// full path, VersionDir its folder and UpdatesDir that folder's parent.
  /// </summary>
  private sealed class Ticket {
    public string TicketPath;
    public string VersionDir;
    public string UpdatesDir;
    public int SchemaVersion;
    public string Nonce;
    public DateTimeOffset CreatedAt;
    public DateTimeOffset ExpiresAt;
    public int ParentPid;
    public string NormalizedVersion;
    public string InstallerFileName;
    public long ExpectedFileSize;
    public string ExpectedSha256;
    public string AppExecutableName;
    public string AppExecutablePathHash;
    public string ReadyMarkerFileName;
    public string StatusFileName;
    public string LaunchAttemptId;
    public int ParentWaitMs;
    public int ProcessWaitMs;
    public int StableDelayMs;
    public List<string> AppProcessNames = new List<string>();
  }

  [STAThread]
  private static int Main(string[] args) {
    Ticket ticket = null;
    try {
      if (args == null || args.Length != 2 || args[0] != "--ticket") {
        return 2;
      }
      var ticketPath = Path.GetFullPath(args[1]);
      if (!StringComparer.OrdinalIgnoreCase.Equals(Path.GetFileName(ticketPath), "launch-ticket.json")) {
        return 3;
      }

      ticket = LoadAndValidateTicket(ticketPath);
      // A rerun for the same launchAttemptId whose status already says installer_started returns 0
      // without writing anything, so the installer is not started twice.
      if (WasAlreadyStarted(ticket)) {
        return 0;
      }

      WriteReadyMarker(ticket);
      WriteStatus(ticket, "helper_ready", "");
      WriteStatus(ticket, "waiting_for_parent_exit", "");
      if (!WaitForParentExit(ticket)) {
        return Fail(ticket, "launcher_timeout", "UPDATE_LAUNCHER_PROCESS_WAIT_TIMEOUT", "畅诺云未能完全退出，请关闭畅诺云后重新尝试更新。");
      }
      WriteStatus(ticket, "waiting_for_app_processes", "");
      if (!WaitForAppProcesses(ticket)) {
        return Fail(ticket, "launcher_timeout", "UPDATE_LAUNCHER_PROCESS_WAIT_TIMEOUT", "畅诺云未能完全退出，请关闭畅诺云后重新尝试更新。");
      }
      // The waits can together last up to about two minutes (60 s + 60 s + 1.5 s at the upper
      // clamps), so expiry is checked again before touching the installer.
      Thread.Sleep(ticket.StableDelayMs);
      EnsureTicketNotExpired(ticket);

      WriteStatus(ticket, "revalidating_installer", "");
      // The installer is checked as it exists after the waits, immediately before starting it,
      // rather than at ticket load time.
      var installerPath = ValidateInstaller(ticket);
      StartInstaller(ticket, installerPath);
      WriteStatus(ticket, "installer_started", "");
      return 0;
    } catch (LaunchException ex) {
      // Only the two start codes map to installer_start_failed; every other code, including an
      // invalid or expired ticket, is reported as installer_validation_failed.
      if (ticket != null) {
        var statusForFailure = ex.Code == "UPDATE_INSTALLER_START_CANCELLED" || ex.Code == "UPDATE_INSTALLER_START_FAILED"
          ? "installer_start_failed"
          : "installer_validation_failed";
        return Fail(ticket, statusForFailure, ex.Code, SafeUserMessage(ex.Code));
      }
      return 4;
    } catch {
      if (ticket != null) {
        return Fail(ticket, "installer_start_failed", "UPDATE_INSTALLER_START_FAILED", SafeUserMessage("UPDATE_INSTALLER_START_FAILED"));
      }
      return 5;
    }
  }

  /// <summary>
  /// Reads every field first and validates afterwards; missing numeric or date keys throw at once,
  /// while missing strings become "" and then fail the later checks (an absent expectedSha256 fails
  /// ShaRegex).
  /// </summary>
  private static Ticket LoadAndValidateTicket(string ticketPath) {
    var raw = File.ReadAllText(ticketPath, Encoding.UTF8);
    var serializer = new JavaScriptSerializer();
    var map = serializer.DeserializeObject(raw) as Dictionary<string, object>;
    if (map == null) {
      throw new LaunchException("UPDATE_LAUNCHER_TICKET_INVALID");
    }

    var ticket = new Ticket();
    ticket.TicketPath = ticketPath;
    // The version and updates folders come from where the ticket file sits, not from the JSON, so
    // the ticket must be at updates/<version>/launch-ticket.json.
    ticket.VersionDir = Path.GetDirectoryName(ticketPath);
    ticket.UpdatesDir = Path.GetDirectoryName(ticket.VersionDir);
    ticket.SchemaVersion = GetInt(map, "schemaVersion");
    ticket.Nonce = GetString(map, "nonce");
    ticket.CreatedAt = GetDate(map, "createdAt");
    ticket.ExpiresAt = GetDate(map, "expiresAt");
    ticket.ParentPid = GetInt(map, "parentPid");
    ticket.NormalizedVersion = GetString(map, "normalizedVersion");
    ticket.InstallerFileName = GetString(map, "installerFileName");
    ticket.ExpectedFileSize = GetLong(map, "expectedFileSize");
    ticket.ExpectedSha256 = GetString(map, "expectedSha256").ToUpperInvariant();
    ticket.AppExecutableName = GetString(map, "appExecutableName");
    ticket.AppExecutablePathHash = GetString(map, "appExecutablePathHash");
    ticket.ReadyMarkerFileName = GetString(map, "launcherReadyMarkerFileName");
    ticket.StatusFileName = GetString(map, "launcherStatusFileName");
    ticket.LaunchAttemptId = GetString(map, "launchAttemptId");
    ticket.ParentWaitMs = BoundedTimeout(GetOptionalInt(map, "parentWaitTimeoutMs"), DefaultParentWaitMs);
    ticket.ProcessWaitMs = BoundedTimeout(GetOptionalInt(map, "processWaitTimeoutMs"), DefaultProcessWaitMs);
    ticket.StableDelayMs = BoundedStableDelay(GetOptionalInt(map, "stabilityDelayMs"), DefaultStableDelayMs);
    ticket.AppProcessNames = GetStringArray(map, "appProcessNames");

    if (ticket.SchemaVersion != SchemaVersion) {
      throw new LaunchException("UPDATE_LAUNCHER_TICKET_INVALID");
    }
    if (String.IsNullOrWhiteSpace(ticket.Nonce) || ticket.Nonce.Length < 16) {
      throw new LaunchException("UPDATE_LAUNCHER_TICKET_INVALID");
    }
    if (String.IsNullOrWhiteSpace(ticket.LaunchAttemptId) || ticket.LaunchAttemptId.Length < 16) {
      throw new LaunchException("UPDATE_LAUNCHER_TICKET_INVALID");
    }
    // The regex admits dots, so ".." is rejected separately to keep the version from forming a
    // parent-directory segment.
    if (!VersionRegex.IsMatch(ticket.NormalizedVersion) || ticket.NormalizedVersion.Contains("..")) {
      throw new LaunchException("UPDATE_LAUNCHER_TICKET_INVALID");
    }
    if (!ShaRegex.IsMatch(ticket.ExpectedSha256)) {
      throw new LaunchException("UPDATE_LAUNCHER_TICKET_INVALID");
    }
    if (ticket.ExpectedFileSize <= 0L) {
      throw new LaunchException("UPDATE_LAUNCHER_TICKET_INVALID");
    }
    // Waiting on its own PID would only run out the timeout, so the helper's own id is refused.
    if (ticket.ParentPid <= 0 || ticket.ParentPid == Process.GetCurrentProcess().Id) {
      throw new LaunchException("UPDATE_LAUNCHER_TICKET_INVALID");
    }
    // The installer name is fixed by the version, for example version 2.3.1 requires exactly
    // "Mivelin-Setup-2.3.1.exe", compared case-sensitively.
    if (!StringComparer.Ordinal.Equals(ticket.InstallerFileName, "Mivelin-Setup-" + ticket.NormalizedVersion + ".exe")) {
      throw new LaunchException("UPDATE_LAUNCHER_TICKET_INVALID");
    }
    if (!StringComparer.OrdinalIgnoreCase.Equals(ticket.StatusFileName, "launcher-status.json")) {
      throw new LaunchException("UPDATE_LAUNCHER_TICKET_INVALID");
    }
    if (!SafeMarkerRegex.IsMatch(ticket.ReadyMarkerFileName)) {
      throw new LaunchException("UPDATE_LAUNCHER_TICKET_INVALID");
    }
    if (!IsSafeFileName(ticket.AppExecutableName)) {
      throw new LaunchException("UPDATE_LAUNCHER_TICKET_INVALID");
    }
    if (!StringComparer.OrdinalIgnoreCase.Equals(new DirectoryInfo(ticket.VersionDir).Name, ticket.NormalizedVersion)) {
      throw new LaunchException("UPDATE_LAUNCHER_TICKET_INVALID");
    }
    if (!StringComparer.OrdinalIgnoreCase.Equals(new DirectoryInfo(ticket.UpdatesDir).Name, "updates")) {
      throw new LaunchException("UPDATE_LAUNCHER_TICKET_INVALID");
    }
    // A version folder that is a junction or symlink is refused.
    if ((File.GetAttributes(ticket.VersionDir) & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint) {
      throw new LaunchException("UPDATE_LAUNCHER_TICKET_INVALID");
    }
    EnsureTicketNotExpired(ticket);
    // An empty list (key missing, not an array, or every entry filtered out) falls back to two
    // built-in executable names.
    if (ticket.AppProcessNames.Count == 0) {
      ticket.AppProcessNames.Add("Mivelin.exe");
      ticket.AppProcessNames.Add("WhatsAppSCRM.exe");
    }
    return ticket;
  }

  /// <summary>
  /// Any read or parse failure counts as not started, so a damaged status file never blocks a
  /// launch.
  /// </summary>
  private static bool WasAlreadyStarted(Ticket ticket) {
    var statusPath = Path.Combine(ticket.VersionDir, ticket.StatusFileName);
    if (!File.Exists(statusPath)) {
      return false;
    }
    try {
      var serializer = new JavaScriptSerializer();
      var map = serializer.DeserializeObject(File.ReadAllText(statusPath, Encoding.UTF8)) as Dictionary<string, object>;
      if (map == null) {
        return false;
      }
      return GetString(map, "status") == "installer_started"
        && GetString(map, "launchAttemptId") == ticket.LaunchAttemptId;
    } catch {
      return false;
    }
  }

  private static void WriteReadyMarker(Ticket ticket) {
    var markerPath = Path.Combine(ticket.VersionDir, ticket.ReadyMarkerFileName);
    // Both marker names are constrained by the ticket checks; EnsureInside rechecks the combined
    // path before writing.
    EnsureInside(ticket.VersionDir, markerPath);
    AtomicWriteJson(markerPath, new Dictionary<string, object> {
      { "nonce", ticket.Nonce },
      { "helperPid", Process.GetCurrentProcess().Id },
      { "readyAt", UtcNow() },
      { "status", "ready" },
      { "ticketVersion", ticket.SchemaVersion }
    });
  }

  /// <summary>
  /// Each call rewrites the whole file, so only the latest status, error code and timestamp remain.
  /// </summary>
  private static void WriteStatus(Ticket ticket, string status, string errorCode) {
    var statusPath = Path.Combine(ticket.VersionDir, ticket.StatusFileName);
    EnsureInside(ticket.VersionDir, statusPath);
    AtomicWriteJson(statusPath, new Dictionary<string, object> {
      { "schemaVersion", SchemaVersion },
      { "status", status },
      { "errorCode", errorCode ?? "" },
      { "updatedAt", UtcNow() },
      { "launchAttemptId", ticket.LaunchAttemptId }
    });
  }

  private static bool WaitForParentExit(Ticket ticket) {
    try {
      var parent = Process.GetProcessById(ticket.ParentPid);
      // WaitForExit can return at once for a process that is not the helper's child (seen under
      // Mono), so HasExited is polled every 250 ms until the deadline instead.
      var deadline = DateTime.UtcNow.AddMilliseconds(ticket.ParentWaitMs);
      // Returns false once the deadline passes while the parent is still alive.
      while (!parent.HasExited) {
        if (DateTime.UtcNow > deadline) {
          return false;
        }
        Thread.Sleep(250);
      }
      return true;
    } catch (ArgumentException) {
      return true;
    } catch {
      return false;
    }
  }

  private static bool WaitForAppProcesses(Ticket ticket) {
    var deadline = DateTime.UtcNow.AddMilliseconds(ticket.ProcessWaitMs);
    // Polls every 250 ms and makes one last check after the deadline, so a process that exits
    // during the final sleep still counts as gone.
    while (DateTime.UtcNow <= deadline) {
      if (!HasBlockingAppProcess(ticket)) {
        return true;
      }
      Thread.Sleep(250);
    }
    return !HasBlockingAppProcess(ticket);
  }

  /// <summary>
  /// Matches by name only; processes that exit or deny access mid-scan throw inside the try and are
  /// skipped, and every Process object is disposed.
  /// </summary>
  private static bool HasBlockingAppProcess(Ticket ticket) {
    var currentPid = Process.GetCurrentProcess().Id;
    foreach (var process in Process.GetProcesses()) {
      try {
        if (process.Id == currentPid) {
          continue;
        }
        // ProcessName has no extension, so ".exe" is appended to compare with the ticket names,
        // for example "Mivelin" becomes "Mivelin.exe".
        var name = (process.ProcessName ?? "") + ".exe";
        foreach (var expected in ticket.AppProcessNames) {
          if (StringComparer.OrdinalIgnoreCase.Equals(name, expected)) {
            return true;
          }
        }
      } catch {
      } finally {
        try { process.Dispose(); } catch { }
      }
    }
    return false;
  }

  /// <summary>
  /// Runs cheap checks first and compares the size before hashing, so a wrong-sized file is never
  /// read in full; each failure gives a distinct code.
  /// </summary>
  private static string ValidateInstaller(Ticket ticket) {
    var installerPath = Path.GetFullPath(Path.Combine(ticket.VersionDir, ticket.InstallerFileName));
    EnsureInside(ticket.VersionDir, installerPath);
    if (!StringComparer.OrdinalIgnoreCase.Equals(Path.GetExtension(installerPath), ".exe")) {
      throw new LaunchException("UPDATE_INSTALLER_FILE_INVALID");
    }
    if (installerPath.EndsWith(".part", StringComparison.OrdinalIgnoreCase)) {
      throw new LaunchException("UPDATE_INSTALLER_FILE_INVALID");
    }
    if (!File.Exists(installerPath)) {
      throw new LaunchException("UPDATE_INSTALLER_FILE_MISSING");
    }
    var attributes = File.GetAttributes(installerPath);
    if ((attributes & FileAttributes.Directory) == FileAttributes.Directory) {
      throw new LaunchException("UPDATE_INSTALLER_FILE_INVALID");
    }
    if ((attributes & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint) {
      throw new LaunchException("UPDATE_INSTALLER_FILE_INVALID");
    }
    var info = new FileInfo(installerPath);
    if (info.Length != ticket.ExpectedFileSize) {
      throw new LaunchException("UPDATE_INSTALLER_SIZE_MISMATCH");
    }
    var actualSha = ComputeSha256(installerPath);
    if (!StringComparer.OrdinalIgnoreCase.Equals(actualSha, ticket.ExpectedSha256)) {
      throw new LaunchException("UPDATE_INSTALLER_HASH_MISMATCH");
    }
    return installerPath;
  }

  private static void StartInstaller(Ticket ticket, string installerPath) {
    try {
      // UseShellExecute lets the shell handle the executable, including any elevation prompt; the
      // started process is not waited on.
      var startInfo = new ProcessStartInfo {
        FileName = installerPath,
        WorkingDirectory = ticket.VersionDir,
        UseShellExecute = true,
        CreateNoWindow = true
      };
      var process = Process.Start(startInfo);
      // Process.Start can return null when no new process object results; that is treated as a
      // start failure.
      if (process == null) {
        throw new LaunchException("UPDATE_INSTALLER_START_FAILED");
      }
    } catch (Win32Exception ex) {
      // Native error 1223 is ERROR_CANCELLED, raised when the user declines the elevation prompt.
      if (ex.NativeErrorCode == 1223) {
        throw new LaunchException("UPDATE_INSTALLER_START_CANCELLED");
      }
      throw new LaunchException("UPDATE_INSTALLER_START_FAILED");
    }
  }

  /// <summary>
  /// A failing status write is swallowed so the message is still shown and 10 is still returned.
  /// </summary>
  private static int Fail(Ticket ticket, string status, string code, string message) {
    try {
      WriteStatus(ticket, status, code);
    } catch {
    }
    ShowSafeMessage(message);
    return 10;
  }

  private static void ShowSafeMessage(string message) {
    // Setting this variable to "1" skips the message box, so the process never blocks on user
    // input.
    if (Environment.GetEnvironmentVariable("MIVELIN_UPDATE_HELPER_SUPPRESS_UI") == "1") {
      return;
    }
    MessageBox.Show(message, "畅诺云更新", MessageBoxButtons.OK, MessageBoxIcon.Warning);
  }

  /// <summary>
  /// Codes other than the three named ones, including ticket invalid or expired, all share the
  /// final message.
  /// </summary>
  private static string SafeUserMessage(string code) {
    if (code == "UPDATE_LAUNCHER_PROCESS_WAIT_TIMEOUT") {
      return "畅诺云未能完全退出，请关闭畅诺云后重新尝试更新。";
    }
    if (code == "UPDATE_INSTALLER_START_CANCELLED") {
      return "安装未启动。如果您取消了系统提示，可以稍后重新尝试更新。";
    }
    if (code == "UPDATE_INSTALLER_START_FAILED") {
      return "安装程序启动失败，请稍后重新尝试更新。";
    }
    return "安装包安全校验失败，请重新下载更新。";
  }

  private static void EnsureTicketNotExpired(Ticket ticket) {
    // Both sides are compared in UTC, so an offset in the ticket's expiresAt does not change the
    // result.
    if (DateTimeOffset.UtcNow > ticket.ExpiresAt.ToUniversalTime()) {
      throw new LaunchException("UPDATE_LAUNCHER_TICKET_EXPIRED");
    }
  }

  /// <summary>
  /// Normal mode clamps to 30000–60000 ms and test mode to 100–60000 ms; for example 10000 becomes
  /// 30000 (or stays 10000 in test mode) and 90000 becomes 60000.
  /// </summary>
  private static int BoundedTimeout(int? raw, int fallback) {
    var testMode = Environment.GetEnvironmentVariable("MIVELIN_UPDATE_HELPER_TEST") == "1";
    if (!raw.HasValue) {
      return fallback;
    }
    if (testMode) {
      return Math.Max(100, Math.Min(60000, raw.Value));
    }
    return Math.Max(30000, Math.Min(60000, raw.Value));
  }

  /// <summary>
  /// Normal mode clamps to 500–1500 ms and test mode to 0–3000 ms; for example 200 becomes 500
  /// normally and stays 200 in test mode.
  /// </summary>
  private static int BoundedStableDelay(int? raw, int fallback) {
    var testMode = Environment.GetEnvironmentVariable("MIVELIN_UPDATE_HELPER_TEST") == "1";
    if (!raw.HasValue) {
      return fallback;
    }
    if (testMode) {
      return Math.Max(0, Math.Min(3000, raw.Value));
    }
    return Math.Max(500, Math.Min(1500, raw.Value));
  }

  private static readonly Encoding Utf8NoBom = new UTF8Encoding(false);

  private static void AtomicWriteJson(string path, Dictionary<string, object> payload) {
    var serializer = new JavaScriptSerializer();
    // The PID and tick count keep temp names distinct between processes and calls.
    var tempPath = path + ".tmp-" + Process.GetCurrentProcess().Id + "-" + DateTime.UtcNow.Ticks;
    File.WriteAllText(tempPath, serializer.Serialize(payload), Utf8NoBom);
    // File.Replace needs an existing target, so the first write of a file uses Move instead; no
    // backup file is kept.
    if (File.Exists(path)) {
      File.Replace(tempPath, path, null, true);
    } else {
      File.Move(tempPath, path);
    }
  }

  /// <summary>
  /// Produces 64 uppercase hex characters; the caller compares ignoring case anyway.
  /// </summary>
  private static string ComputeSha256(string path) {
    using (var sha = SHA256.Create())
    using (var stream = File.OpenRead(path)) {
      byte[] hash = sha.ComputeHash(stream);
      var sb = new StringBuilder(hash.Length * 2);
      foreach (byte b in hash) {
        sb.Append(b.ToString("X2"));
      }
      return sb.ToString();
    }
  }

  private static void EnsureInside(string root, string target) {
    var normalizedRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
    var normalizedTarget = Path.GetFullPath(target);
    if (!normalizedTarget.StartsWith(normalizedRoot, StringComparison.OrdinalIgnoreCase)) {
      throw new LaunchException("UPDATE_LAUNCHER_TICKET_INVALID");
    }
  }

  /// <summary>
  /// Rejects null, blank, invalid file name characters and either slash, so the value cannot name a
  /// subfolder.
  /// </summary>
  private static bool IsSafeFileName(string value) {
    if (String.IsNullOrWhiteSpace(value)) {
      return false;
    }
    return value.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && !value.Contains("\\") && !value.Contains("/");
  }

  private static string UtcNow() {
    return DateTimeOffset.UtcNow.ToString("o");
  }

  private static string GetString(Dictionary<string, object> map, string key) {
    object value;
    // A missing key and a JSON null both read as "".
    if (!map.TryGetValue(key, out value) || value == null) {
      return "";
    }
    return Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
  }

  private static int GetInt(Dictionary<string, object> map, string key) {
    // The checked cast throws OverflowException when the value lies outside int range.
    return checked((int)GetLong(map, key));
  }

  private static int? GetOptionalInt(Dictionary<string, object> map, string key) {
    object value;
    if (!map.TryGetValue(key, out value) || value == null) {
      return null;
    }
    return checked((int)Convert.ToInt64(value, CultureInfo.InvariantCulture));
  }

  /// <summary>
  /// A missing or null required key throws; a non-numeric value throws FormatException from Convert
  /// instead.
  /// </summary>
  private static long GetLong(Dictionary<string, object> map, string key) {
    object value;
    if (!map.TryGetValue(key, out value) || value == null) {
      throw new LaunchException("UPDATE_LAUNCHER_TICKET_INVALID");
    }
    return Convert.ToInt64(value, CultureInfo.InvariantCulture);
  }

  private static DateTimeOffset GetDate(Dictionary<string, object> map, string key) {
    var raw = GetString(map, key);
    DateTimeOffset parsed;
    // A missing date reads as "", which fails to parse and so is rejected.
    if (!DateTimeOffset.TryParse(raw, null, DateTimeStyles.RoundtripKind, out parsed)) {
      throw new LaunchException("UPDATE_LAUNCHER_TICKET_INVALID");
    }
    return parsed;
  }

  /// <summary>
  /// A missing or non-array value yields an empty list, and unsafe entries are dropped without
  /// error.
  /// </summary>
  private static List<string> GetStringArray(Dictionary<string, object> map, string key) {
    var result = new List<string>();
    object value;
    if (!map.TryGetValue(key, out value) || value == null) {
      return result;
    }
    // The serializer hands a JSON array back as object[]; IList also covers an ArrayList.
    var list = value as System.Collections.IList;
    if (list == null) {
      return result;
    }
    foreach (var entry in list) {
      var text = Convert.ToString(entry, CultureInfo.InvariantCulture) ?? "";
      if (IsSafeFileName(text)) {
        result.Add(text);
      }
    }
    return result;
  }

  /// <summary>
  /// A version is 1–64 characters starting with a letter or digit; the marker name needs 16–160
  /// letters, digits, underscores or hyphens between its prefix and ".json".
  /// </summary>
  private static readonly Regex VersionRegex = new Regex("^[A-Za-z0-9][A-Za-z0-9._-]{0,63}$", RegexOptions.Compiled);
  private static readonly Regex ShaRegex = new Regex("^[A-Fa-f0-9]{64}$", RegexOptions.Compiled);
  private static readonly Regex SafeMarkerRegex = new Regex("^launcher-ready-[A-Za-z0-9_-]{16,160}\\.json$", RegexOptions.Compiled);

  /// <summary>
  /// Code carries the error code that Main maps to a status and user message.
  /// </summary>
  private sealed class LaunchException : Exception {
    public readonly string Code;
    public LaunchException(string code) : base(code) {
      this.Code = code;
    }
  }
}
