/*
 * Installs a desktop app from resources embedded in the setup executable. Install is the entry
 * point: it validates the chosen folder, ensures a recent enough WebView2 runtime (running the
 * bundled offline installer if needed), and unpacks the embedded zip into a sibling staging
 * folder. It then confirms that any existing folder holds only entries the new package also
 * supplies, and swaps the folders by renaming, keeping the old copy as a backup until the swap
 * succeeds. VerifyPackage checks the embedded installer and runs the same extraction into a
 * temporary folder that is then deleted.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading;
using Microsoft.Win32;

internal static class SetupFiles {
  private const string RuntimeKey = @"SOFTWARE\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";
  private const string RuntimeResource = "WebView2Offline.exe";
  private const string AppResource = "ChessAcademy.zip";
  private const string Marker = ".chess-academy-install";
  /// <summary>
  /// Versions compare component by component, so 108.0.1 fails this minimum and 109.0.1 passes.
  /// </summary>
  private static readonly Version MinimumRuntime = new Version(109, 0);

  public static readonly string DefaultTarget = Path.Combine(
    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
    "Programs", "Chess Academy");
  public static string AppPath(string target) { return Path.Combine(target, "Chess Academy.exe"); }
  public static string SuggestTarget(string folder) {
    // Picking an existing, non-empty folder without the app exe, such as D:\Games, yields
    // D:\Games\Chess Academy; a missing or empty folder, or an existing install, is returned
    // unchanged.
    return Directory.Exists(folder) && Directory.EnumerateFileSystemEntries(folder).Any() && !File.Exists(AppPath(folder)) ? Path.Combine(folder, "Chess Academy") : folder;
  }
  private static Stream Resource(string name) {
    Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
    if (stream == null) throw new IOException("The setup file is incomplete. Download Chess Academy Setup again.");
    return stream;
  }
  public static Version InstalledRuntime() {
    Version best = null;
    // Scans both hives in both registry views and keeps the highest parsable "pv" value; returns
    // null if none is found. A location that raises SecurityException is skipped.
    foreach (RegistryHive hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine }) {
      foreach (RegistryView view in new[] { RegistryView.Registry32, RegistryView.Registry64 }) {
        try { using (RegistryKey bases = RegistryKey.OpenBaseKey(hive, view))
          using (RegistryKey key = bases.OpenSubKey(RuntimeKey)) {
            Version version;
            if (key != null && Version.TryParse(key.GetValue("pv") as string, out version) && (best == null || version > best)) best = version;
          }
        } catch (System.Security.SecurityException) { }
      }
    }
    return best;
  }
  private static void EnsureRuntime(IProgress<string> status) {
    Version installed = InstalledRuntime();
    if (installed != null && installed >= MinimumRuntime) { status.Report("Microsoft WebView2 is already installed."); return; }
    status.Report("Installing the included Microsoft WebView2 Runtime…");
    // A unique folder per run keeps leftovers from other runs from colliding; the finally block
    // removes it even when the install fails.
    string folder = Path.Combine(Path.GetTempPath(), "ChessAcademy-WebView2-" + Guid.NewGuid().ToString("N"));
    Directory.CreateDirectory(folder);
    try {
      string installer = Path.Combine(folder, "MicrosoftEdgeWebView2RuntimeInstallerX64.exe");
      using (Stream source = Resource(RuntimeResource)) using (FileStream target = File.Create(installer)) source.CopyTo(target);
      using (Process process = Process.Start(new ProcessStartInfo(installer, "/silent /install") { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = folder })) {
        process.WaitForExit();
        // Microsoft may publish the runtime version marker a short moment after the setup process exits.
        for (int attempt = 0; attempt < 8; attempt++) { installed = InstalledRuntime(); if (installed != null && installed >= MinimumRuntime) return; Thread.Sleep(500); }
        // Reached only if the version never appears within the eight polls (about four seconds);
        // the exit code is reported but not itself checked.
        throw new IOException("Microsoft WebView2 did not complete setup (code " + process.ExitCode + "). Retry after any Windows update finishes.");
      }
    } finally { TryRemove(folder); }
  }
  private static void ExtractApp(string folder) {
    // The trailing separator stops a sibling such as C:\AppX from passing a prefix test against
    // C:\App.
    string root = Path.GetFullPath(folder) + Path.DirectorySeparatorChar;
    using (Stream zip = Resource(AppResource))
    using (ZipArchive archive = new ZipArchive(zip, ZipArchiveMode.Read)) {
      foreach (ZipArchiveEntry entry in archive.Entries) {
        string path = Path.GetFullPath(Path.Combine(folder, entry.FullName));
        // An entry such as "../x" resolves outside the folder and aborts extraction.
        if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new IOException("Setup contains an invalid file path.");
        // An entry with an empty Name is a directory entry whose full name ends in a slash.
        if (entry.Name.Length == 0) { Directory.CreateDirectory(path); continue; }
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        // Without an overwrite flag this throws if the file exists, so the destination must start
        // empty.
        entry.ExtractToFile(path);
      }
    }
    foreach (string required in new[] { "Chess Academy.exe", "WebView2Loader.dll", "ui/index.html", "online/relay.mjs" })
      if (!File.Exists(Path.Combine(folder, required))) throw new IOException("Chess Academy package is missing " + required + ".");
  }
  private static void TryRemove(string folder) {
    // Best effort: IO and access errors are swallowed so cleanup in a finally block cannot mask
    // the original exception.
    try { if (Directory.Exists(folder)) Directory.Delete(folder, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
  }
  private static void Shortcut(string target) {
    string programs = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
    Directory.CreateDirectory(programs);
    // Late-bound COM; if the ProgID is not registered, no shortcut is made and nothing is
    // reported.
    Type type = Type.GetTypeFromProgID("WScript.Shell");
    if (type == null) return;
    dynamic shell = Activator.CreateInstance(type);
    dynamic shortcut = shell.CreateShortcut(Path.Combine(programs, "Chess Academy.lnk"));
    shortcut.TargetPath = AppPath(target);
    shortcut.WorkingDirectory = target;
    shortcut.Description = "Chess Academy by Example Studio";
    shortcut.Save();
  }
  public static void VerifyPackage() {
    // Checks the embedded installer's size and first two bytes, then proves the app archive
    // extracts completely.
    using (Stream stream = Resource(RuntimeResource)) if (stream.Length < 20000000 || stream.ReadByte() != 77 || stream.ReadByte() != 90) throw new IOException("WebView2 offline installer is missing.");
    string folder = Path.Combine(Path.GetTempPath(), "ChessAcademy-Verify-" + Guid.NewGuid().ToString("N"));
    Directory.CreateDirectory(folder); try { ExtractApp(folder); } finally { TryRemove(folder); }
  }
  private static string ValidatePath(string selected) {
    if (string.IsNullOrWhiteSpace(selected) || !Path.IsPathRooted(selected.Trim())) throw new IOException("Enter an absolute path for the install folder.");
    string target = Path.GetFullPath(selected.Trim()), normalized = target.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    // Rejects a drive root: "C:\" normalizes to "C:", which equals its trimmed root.
    if (string.Equals(normalized, Path.GetPathRoot(target).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), StringComparison.OrdinalIgnoreCase)) throw new IOException("Choose a folder inside the drive.");
    if (File.Exists(normalized)) throw new IOException("A file already uses that path. Choose a folder instead.");
    // Returned without a trailing separator, so Substring(target.Length + 1) in CheckExisting
    // skips exactly one separator.
    return normalized;
  }
  private static void CheckExisting(string target, string stage) {
    if (!Directory.Exists(target)) return;
    if ((File.GetAttributes(target) & FileAttributes.ReparsePoint) != 0) throw new IOException("Choose a regular folder for Chess Academy.");
    if (!Directory.EnumerateFileSystemEntries(target).Any()) return;
    if (!File.Exists(AppPath(target)) || !File.Exists(Path.Combine(target, "ui", "index.html"))) throw new IOException("Choose an empty folder or an existing Chess Academy installation.");
    // Breadth-first walk requiring every existing entry to have a same-path counterpart in the
    // stage (the marker file excepted). A folder is descended only if the stage has it too, so
    // deleting the backup discards nothing the new package does not replace.
    var pending = new Queue<string>(); pending.Enqueue(target);
    while (pending.Count > 0) {
      string folder = pending.Dequeue();
      foreach (string path in Directory.EnumerateFileSystemEntries(folder)) {
        string key = path.Substring(target.Length + 1); FileAttributes attrs = File.GetAttributes(path);
        if ((attrs & FileAttributes.ReparsePoint) != 0) throw new IOException("The current install folder contains a link. Choose a new folder.");
        string incoming = Path.Combine(stage, key);
        if ((attrs & FileAttributes.Directory) != 0 && Directory.Exists(incoming)) pending.Enqueue(path);
        else if ((attrs & FileAttributes.Directory) != 0 || (!File.Exists(incoming) && key != Marker)) throw new IOException("The current install folder contains other files. Choose an empty folder to keep them intact.");
      }
    }
  }
  public static string Install(IProgress<string> status, bool shortcut, string selected) {
    if (!Environment.Is64BitOperatingSystem) throw new IOException("Chess Academy requires 64-bit Windows.");
    string target = ValidatePath(selected);
    // A process whose module path cannot be read counts as not matching; each Process is disposed
    // inside the delegate.
    if (Process.GetProcessesByName("Chess Academy").Any(delegate(Process p) { using (p) { try { return p.MainModule.FileName.Equals(AppPath(target), StringComparison.OrdinalIgnoreCase); } catch { return false; } } })) throw new IOException("Close the installed Chess Academy app, then try Setup again.");
    EnsureRuntime(status);
    status.Report("Installing Chess Academy…");
    string parent = Path.GetDirectoryName(target);
    Directory.CreateDirectory(parent);
    string token = Guid.NewGuid().ToString("N");
    // Stage and backup sit in the same parent as the target, so each Directory.Move is a rename
    // within one volume.
    string stage = Path.Combine(parent, ".chess-academy-new-" + token), backup = Path.Combine(parent, ".chess-academy-old-" + token);
    Directory.CreateDirectory(stage);
    try {
      ExtractApp(stage);
      // Must follow extraction because it compares the existing folder against the staged
      // contents.
      CheckExisting(target, stage);
      // Written into the stage so the new install carries it; CheckExisting tolerates it in an
      // older install.
      File.WriteAllText(Path.Combine(stage, Marker), "Chess Academy");
      if (Directory.Exists(target)) Directory.Move(target, backup);
      try { Directory.Move(stage, target); }
      catch { if (Directory.Exists(backup) && !Directory.Exists(target)) Directory.Move(backup, target); throw; }
      // The old copy is removed only once the new one is in place.
      TryRemove(backup);
    } finally { TryRemove(stage); }
    // A shortcut failure does not fail the install; it only becomes a status message.
    if (shortcut) try { Shortcut(target); } catch { status.Report("Chess Academy is installed. The Start shortcut could not be created."); }
    return target;
  }
}
