/*
 * Runs the setup program under Mono with HOME set to a fresh temporary folder. It is driven either
 * from the command line, where --install-to and --verify answer through the exit code and standard
 * error, or by pressing keys in its window under Xvfb. The window test then checks, from the lines
 * the app's WebView2 control writes, that the installed app loaded its page from the install
 * folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

// The built "Chess Academy Setup.exe" under mono, with a home of its own, so the stand-in runtime installer runs.
public sealed class SetupTests : IDisposable {
	/// <summary>
	/// xUnit creates a new instance for each test, so each test gets its own home, deleted in
	/// Dispose.
	/// </summary>
	readonly string home = Directory.CreateTempSubdirectory("chess-academy-setup-").FullName;

	public void Dispose() { Directory.Delete(home, true); }

	(int code, string error) Setup(params string[] arguments) {
		ProcessStartInfo start = new ProcessStartInfo("mono") { RedirectStandardError = true };
		start.ArgumentList.Add(Path.Combine(App.Folder("SetupFolder"), "Chess Academy Setup.exe"));
		foreach (string argument in arguments) start.ArgumentList.Add(argument);
		start.Environment["HOME"] = home;
		using (Process process = Process.Start(start)) {
			// Standard error is read to the end before waiting, since waiting first could block
			// once the pipe fills.
			string error = process.StandardError.ReadToEnd();
			process.WaitForExit();
			return (process.ExitCode, error.Trim());
		}
	}

	[Fact]
	public void InstallToAnEmptyFolder() {
		string target = Path.Combine(home, "Chess Academy");
		Assert.Equal((0, ""), Setup("--install-to", target));
		Assert.True(File.Exists(Path.Combine(target, "Chess Academy.exe")));
		Assert.True(File.Exists(Path.Combine(target, "ui", "index.html")));
		Assert.True(File.Exists(Path.Combine(target, "online", "relay.mjs")));
		// Installing again into the same folder must also succeed with no message.
		Assert.Equal((0, ""), Setup("--install-to", target));
	}

	[Fact]
	public void InstallRefusesARelativePathAndAFolderOfOtherFiles() {
		Assert.Equal((1, "Enter an absolute path for the install folder."), Setup("--install-to", "Chess Academy"));
		File.WriteAllText(Path.Combine(home, "notes.txt"), "mine");
		Assert.Equal((1, "Choose an empty folder or an existing Chess Academy installation."), Setup("--install-to", home));
		// The refused install must leave the existing file in place.
		Assert.True(File.Exists(Path.Combine(home, "notes.txt")));
	}

	[Fact]
	public void SetupWindowInstallsAndFinishOpensTheApp() {
		// Return presses Install, then Finish with "Open Chess Academy" ticked; the app's window closes with Xvfb.
		ProcessStartInfo start = new ProcessStartInfo("timeout", new[] { "120", "xvfb-run", "-a", "bash", "-c",
			"mono \"$0\" & xdotool search --sync --name 'Chess Academy Setup' && xdotool key Return && " +
			"for i in $(seq 100); do [ -f \"$1/ui/index.html\" ] && break; sleep 0.2; done; sleep 2; xdotool key Return && " +
			"xdotool search --sync --name '^Chess Academy$' && sleep 2",
			Path.Combine(App.Folder("SetupFolder"), "Chess Academy Setup.exe"), Path.Combine(home, "Programs", "Chess Academy") }) { RedirectStandardError = true, RedirectStandardOutput = true };
		// XDG_DATA_HOME is set too, so the launched app keeps its data under the temporary home.
		start.Environment["HOME"] = start.Environment["XDG_DATA_HOME"] = home;
		using (Process process = Process.Start(start)) {
			string error = process.StandardError.ReadToEnd();
			process.WaitForExit();
			Assert.Contains("Page loaded: https://chess-academy.example/index.html from " + Path.Combine(home, "Programs", "Chess Academy", "ui", "index.html"), error);
		}
	}

	[Fact]
	public void VerifyRefusesTheStandInRuntimeInstaller() {
		Assert.Equal((1, ""), Setup("--verify"));
	}
}
