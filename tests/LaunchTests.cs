/*
 * Runs the update launch helper as a separate process against tickets written into a per-test
 * temporary folder, and checks its exit code, its status and ready-marker files, and whether the
 * installer wrote its log. Ticket must run first in each test: it creates the version folder,
 * places the executable installer there and returns a dictionary whose size and hash match that
 * file. Tests then change dictionary entries to break one rule, and Run(ticket) serializes the
 * current dictionary to launch-ticket.json. Keep starts long-lived processes under chosen names,
 * and Dispose kills them before deleting the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using Xunit;

// Each test starts the built helper under mono as the app does, on a ticket and an installer
// stand-in written into a temporary updates/1.2.3/ folder, with test mode and suppress UI set.
public sealed class LaunchTests : IDisposable {
  /// <summary>
  /// xUnit builds a new class instance for each test, so every test gets its own folder.
  /// </summary>
  private readonly string root = Directory.CreateTempSubdirectory("launch-").FullName;
  /// <summary>
  /// Processes started by Keep, killed in Dispose before the folder holding their executables is
  /// deleted.
  /// </summary>
  private readonly List<Process> kept = new List<Process>();

  private string VersionDir => Path.Combine(root, "updates", "1.2.3");
  private string Installer => Path.Combine(VersionDir, "Mivelin-Setup-1.2.3.exe");
  private string StatusPath => Path.Combine(VersionDir, "launcher-status.json");
  private string InstallerLog => Path.Combine(VersionDir, "installer-ran.log");

  public void Dispose() {
    foreach (var process in kept) {
      process.Kill();
      process.WaitForExit();
    }
    Directory.Delete(root, true);
  }

  /// <summary>
  /// File.Copy here does not overwrite, so each test calls Ticket once; the size and hash are read
  /// from the copied file, so an unchanged ticket matches its installer.
  /// </summary>
  private Dictionary<string, object> Ticket(int parentPid) {
    Directory.CreateDirectory(VersionDir);
    File.Copy(Path.Combine(AppContext.BaseDirectory, "installer-stand-in.sh"), Installer);
    // Owner read, write and execute; the no-run-bit case later removes execute only.
    File.SetUnixFileMode(Installer, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    return new Dictionary<string, object> {
      ["schemaVersion"] = 1,
      ["nonce"] = Guid.NewGuid().ToString("N"),
      ["createdAt"] = DateTimeOffset.UtcNow.ToString("o"),
      ["expiresAt"] = DateTimeOffset.UtcNow.AddMinutes(5).ToString("o"),
      ["parentPid"] = parentPid,
      ["normalizedVersion"] = "1.2.3",
      ["installerFileName"] = "Mivelin-Setup-1.2.3.exe",
      ["expectedFileSize"] = new FileInfo(Installer).Length,
      ["expectedSha256"] = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(Installer))).ToLowerInvariant(),
      ["appExecutableName"] = "test-app.exe",
      ["appExecutablePathHash"] = new string('c', 64),
      ["launcherReadyMarkerFileName"] = "launcher-ready-" + Guid.NewGuid().ToString("N") + ".json",
      ["launcherStatusFileName"] = "launcher-status.json",
      ["launchAttemptId"] = Guid.NewGuid().ToString("N"),
      ["parentWaitTimeoutMs"] = 500,
      ["processWaitTimeoutMs"] = 500,
      ["stabilityDelayMs"] = 0
    };
  }

  /// <summary>
  /// The file name is always launch-ticket.json; the wrong-name case shows that another name gives
  /// exit code 3.
  /// </summary>
  private int Run(Dictionary<string, object> ticket) {
    var path = Path.Combine(VersionDir, "launch-ticket.json");
    File.WriteAllText(path, JsonSerializer.Serialize(ticket));
    return Run("--ticket", path);
  }

  /// <summary>
  /// The two environment variables go to the helper only, and a helper still running after 30
  /// seconds fails the test.
  /// </summary>
  private static int Run(params string[] args) {
    var start = new ProcessStartInfo("mono") { UseShellExecute = false };
    start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "UpdateLaunchHost.exe"));
    foreach (var arg in args) {
      start.ArgumentList.Add(arg);
    }
    start.Environment["MIVELIN_UPDATE_HELPER_TEST"] = "1";
    start.Environment["MIVELIN_UPDATE_HELPER_SUPPRESS_UI"] = "1";
    using (var helper = Process.Start(start)) {
      Assert.True(helper.WaitForExit(30000), "helper still running");
      return helper.ExitCode;
    }
  }

  /// <summary>
  /// Returns the id of a process that has already exited, so the helper has no parent to wait for.
  /// </summary>
  private static int ExitedPid() {
    using (var process = Process.Start("true")) {
      process.WaitForExit();
      return process.Id;
    }
  }

  // A copy of sleep under the given name, running until the test ends.
  private Process Keep(string name) {
    // The copy takes the given name, so the process name matches the names that the ticket or
    // helper looks for.
    var path = Path.Combine(root, name);
    File.Copy("/bin/sleep", path);
    var process = Process.Start(path, "60");
    kept.Add(process);
    return process;
  }

  private static JsonElement Read(string path) => JsonDocument.Parse(File.ReadAllText(path)).RootElement;

  /// <summary>
  /// The status file must carry this ticket's launchAttemptId; a success carries an empty
  /// errorCode.
  /// </summary>
  private void AssertStatus(Dictionary<string, object> ticket, string status, string code) {
    var written = Read(StatusPath);
    Assert.Equal(status, written.GetProperty("status").GetString());
    Assert.Equal(code, written.GetProperty("errorCode").GetString());
    Assert.Equal(ticket["launchAttemptId"], written.GetProperty("launchAttemptId").GetString());
  }

  // The installer runs on its own once started, so its record may come a moment after the helper exits.
  private bool InstallerRan() {
    // At most 50 tries of 100 ms, about five seconds before giving up.
    for (var i = 0; i < 50 && !File.Exists(InstallerLog); i++) {
      Thread.Sleep(100);
    }
    return File.Exists(InstallerLog);
  }

  [Fact]
  public void StartsVerifiedInstallerOnceParentHasExited() {
    var ticket = Ticket(ExitedPid());
    Assert.Equal(0, Run(ticket));
    // The ready marker is written under the file name the ticket chose and echoes the ticket's
    // nonce.
    var marker = Read(Path.Combine(VersionDir, (string)ticket["launcherReadyMarkerFileName"]));
    Assert.Equal(ticket["nonce"], marker.GetProperty("nonce").GetString());
    AssertStatus(ticket, "installer_started", "");
    Assert.True(InstallerRan());
  }

  [Fact]
  public void WaitsForParentThatExitsWithinTimeout() {
    // The parent lives 1.5 seconds, well inside the 20-second wait, so exit 0 with the parent
    // already gone shows the helper waited for it.
    using (var parent = Process.Start("sleep", "1.5")) {
      var ticket = Ticket(parent.Id);
      ticket["parentWaitTimeoutMs"] = 20000;
      Assert.Equal(0, Run(ticket));
      AssertStatus(ticket, "installer_started", "");
      Assert.True(parent.HasExited);
    }
  }

  [Fact]
  public void TimesOutWhileParentLives() {
    // The parent outlives the 500 ms waits, so the helper gives up with exit code 10 and starts no
    // installer.
    var ticket = Ticket(Keep("parent-app").Id);
    Assert.Equal(10, Run(ticket));
    AssertStatus(ticket, "launcher_timeout", "UPDATE_LAUNCHER_PROCESS_WAIT_TIMEOUT");
    Assert.False(File.Exists(InstallerLog));
  }

  [Fact]
  public void WaitsForTicketsAppProcesses() {
    var app = Keep("ticket-app");
    var ticket = Ticket(ExitedPid());
    // The name is given with .exe while the running process is ticket-app, so the helper is
    // expected to match it without the suffix.
    ticket["appProcessNames"] = new[] { "ticket-app.exe" };
    Assert.Equal(10, Run(ticket));
    AssertStatus(ticket, "launcher_timeout", "UPDATE_LAUNCHER_PROCESS_WAIT_TIMEOUT");
    Assert.False(File.Exists(InstallerLog));

    app.Kill();
    app.WaitForExit();
    // The same ticket, with the same nonce and attempt id, is rewritten and succeeds once the app
    // process is gone.
    Assert.Equal(0, Run(ticket));
    AssertStatus(ticket, "installer_started", "");
  }

  [Theory]
  [InlineData("missing", "installer_validation_failed", "UPDATE_INSTALLER_FILE_MISSING")]
  [InlineData("size", "installer_validation_failed", "UPDATE_INSTALLER_SIZE_MISMATCH")]
  [InlineData("sha", "installer_validation_failed", "UPDATE_INSTALLER_HASH_MISMATCH")]
  [InlineData("no-run-bit", "installer_start_failed", "UPDATE_INSTALLER_START_FAILED")]
  public void RefusesBadInstaller(string fault, string status, string code) {
    var ticket = Ticket(ExitedPid());
    if (fault == "missing") {
      File.Delete(Installer);
    } else if (fault == "size") {
      // One byte more than the real size, while the hash still matches the file.
      ticket["expectedFileSize"] = (long)ticket["expectedFileSize"] + 1;
    } else if (fault == "sha") {
      // Well-formed hex that does not match the file's hash.
      ticket["expectedSha256"] = new string('a', 64);
    } else {
      // Size and hash still match, so validation passes and only starting the file fails.
      File.SetUnixFileMode(Installer, UnixFileMode.UserRead | UnixFileMode.UserWrite);
    }
    Assert.Equal(10, Run(ticket));
    AssertStatus(ticket, status, code);
    Assert.False(File.Exists(InstallerLog));
  }

  [Theory]
  [InlineData("no-args", 2)]
  [InlineData("wrong-flag", 2)]
  [InlineData("wrong-name", 3)]
  [InlineData("invalid", 4)]
  [InlineData("expired", 4)]
  [InlineData("unreadable", 5)]
  public void RefusesBadCommandLineOrTicketWithoutStatus(string fault, int exitCode) {
    // Every case here is refused before a status file is written.
    var ticket = Ticket(ExitedPid());
    var path = Path.Combine(VersionDir, "launch-ticket.json");
    // A JSON array instead of an object gives exit code 4.
    File.WriteAllText(path, fault == "invalid" ? "[]" : JsonSerializer.Serialize(ticket));
    int code;
    if (fault == "no-args") {
      code = Run();
    } else if (fault == "wrong-flag") {
      code = Run("--tickets", path);
    } else if (fault == "wrong-name") {
      File.Move(path, Path.Combine(VersionDir, "ticket.json"));
      code = Run("--ticket", Path.Combine(VersionDir, "ticket.json"));
    } else if (fault == "expired") {
      // Expired one minute ago; Run(ticket) overwrites the file written above.
      ticket["expiresAt"] = DateTimeOffset.UtcNow.AddMinutes(-1).ToString("o");
      code = Run(ticket);
    } else if (fault == "unreadable") {
      // The ticket file no longer exists, which gives exit code 5.
      File.Delete(path);
      code = Run("--ticket", path);
    } else {
      code = Run("--ticket", path);
    }
    Assert.Equal(exitCode, code);
    Assert.False(File.Exists(StatusPath));
  }

  [Fact]
  public void RerunOfStartedAttemptStartsNoSecondInstaller() {
    // A second run with the same attempt must leave the status file byte for byte unchanged and
    // start nothing.
    var ticket = Ticket(ExitedPid());
    Assert.Equal(0, Run(ticket));
    Assert.True(InstallerRan());
    var status = File.ReadAllText(StatusPath);
    File.Delete(InstallerLog);

    Assert.Equal(0, Run(ticket));
    Assert.Equal(status, File.ReadAllText(StatusPath));
    // This waits the full five seconds of InstallerRan before returning false.
    Assert.False(InstallerRan());
  }

  [Theory]
  [InlineData("schemaVersion", 2)]
  [InlineData("nonce", "fifteen-chars-x")]
  [InlineData("launchAttemptId", "fifteen-chars-x")]
  [InlineData("normalizedVersion", "1..3")]
  [InlineData("normalizedVersion", "1.2.4")]
  [InlineData("installerFileName", "mivelin-setup-1.2.3.exe")]
  [InlineData("launcherStatusFileName", "launcher-status.txt")]
  [InlineData("launcherReadyMarkerFileName", "launcher-ready-../x.json")]
  [InlineData("expectedSha256", "not-a-sha-256")]
  [InlineData("expectedFileSize", 0)]
  public void TicketRuleRefuses(string field, object value) {
    // Each case breaks one rule: a 15-character nonce or attempt id, a version with an empty part
    // or one that differs from the 1.2.3 folder, a file name that differs only in case, a wrong
    // status extension, a path with "../", malformed hex or a zero size.
    var ticket = Ticket(ExitedPid());
    ticket[field] = value;
    // A changed version brings its installer name along, so only the version rule or the folder
    // name rule is broken.
    if (field == "normalizedVersion") {
      ticket["installerFileName"] = "Mivelin-Setup-" + value + ".exe";
    }
    Assert.Equal(4, Run(ticket));
    Assert.False(File.Exists(StatusPath));
  }
}
