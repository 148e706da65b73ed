/*
 * Drives one running copy of the app for xUnit tests, shared by every class in the "app"
 * collection, with test parallelization turned off. Requests are written to the process's standard
 * input. Each JSON line it prints is matched by its id to a pending task that Reply waits on,
 * while standard error lines are kept for Reported to search.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The built "Chess Academy.exe" under Xvfb, with a data folder of its own in which Debian's stockfish and the
// machine's node stand where the app looks for its installed copies. Request lines go in, reply lines come out.
public sealed class App : IDisposable {
	public static string Folder(string name) => typeof(App).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == name).Value;

	public readonly string Data = Directory.CreateTempSubdirectory("chess-academy-").FullName;
	public readonly Process Process;
	/// <summary>
	/// Both the output handler and Reply call GetOrAdd, so whichever comes first creates the task,
	/// and a reply that arrives before anyone waits is kept.
	/// </summary>
	readonly ConcurrentDictionary<int, TaskCompletionSource<JsonElement>> replies = new ConcurrentDictionary<int, TaskCompletionSource<JsonElement>>();
	readonly List<string> errors = new List<string>();
	int next;

	public App() {
		string root = Path.Combine(Data, "Chess Academy");
		Directory.CreateDirectory(Path.Combine(root, "Engines", "stockfish-3c8bf1f9"));
		File.CreateSymbolicLink(Path.Combine(root, "Engines", "stockfish-3c8bf1f9", "stockfish.exe"), "/usr/games/stockfish");
		Directory.CreateDirectory(Path.Combine(root, "Online"));
		string node = Environment.GetEnvironmentVariable("PATH").Split(':').Select(d => Path.Combine(d, "node")).First(File.Exists);
		File.CreateSymbolicLink(Path.Combine(root, "Online", "node-24.22.3.exe"), node);
		ProcessStartInfo start = new ProcessStartInfo("xvfb-run", new[] { "-a", "mono", Path.Combine(Folder("AppFolder"), "Chess Academy.exe") }) {
			RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
		};
		start.Environment["XDG_DATA_HOME"] = Data;
		Process = Process.Start(start);
		Process.OutputDataReceived += (s, e) => {
			// Only lines starting with a brace count as replies; each must carry an integer id, or
			// GetProperty throws.
			if (e.Data == null || !e.Data.StartsWith("{")) return;
			JsonElement reply = JsonDocument.Parse(e.Data).RootElement;
			replies.GetOrAdd(reply.GetProperty("id").GetInt32(), _ => new TaskCompletionSource<JsonElement>()).TrySetResult(reply);
		};
		Process.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (errors) errors.Add(e.Data); };
		Process.BeginOutputReadLine();
		Process.BeginErrorReadLine();
	}

	public void Send(string line) { Process.StandardInput.WriteLine(line); Process.StandardInput.Flush(); }

	// Posts {id, action, ...fields} as the page would, with a new id; Ask waits for its reply.
	public int Post(string action, object fields = null) {
		int id = Interlocked.Increment(ref next);
		// The fields object must serialize to a JSON object; id and action are set afterwards, so
		// they override fields of those names.
		JsonObject request = fields == null ? new JsonObject() : JsonSerializer.SerializeToNode(fields).AsObject();
		request["id"] = id;
		request["action"] = action;
		Send(request.ToJsonString());
		return id;
	}

	public JsonElement Reply(int id, int seconds = 60) {
		// Fails the test after the timeout; a reply already received returns at once.
		Task<JsonElement> reply = replies.GetOrAdd(id, _ => new TaskCompletionSource<JsonElement>()).Task;
		Assert.True(reply.Wait(TimeSpan.FromSeconds(seconds)), "no reply to request " + id);
		return reply.Result;
	}

	public JsonElement Ask(string action, object fields = null) => Reply(Post(action, fields));

	// Waits until standard error holds a line with the text.
	public bool Reported(string text, int seconds = 30) {
		for (int i = 0; i < seconds * 10; i++) {
			lock (errors) if (errors.Any(e => e.Contains(text))) return true;
			Thread.Sleep(100);
		}
		return false;
	}

	public void Dispose() {
		// Sends exit as the page would, with no id, and kills the process tree after 15 seconds
		// without an exit; the data folder is deleted either way.
		if (!Process.HasExited) {
			Send("{\"action\":\"exit\"}");
			if (!Process.WaitForExit(15000)) Process.Kill(true);
		}
		Directory.Delete(Data, true);
	}
}

/// <summary>
/// Binds the name used by [Collection("app")] to one App that all those classes share.
/// </summary>
[CollectionDefinition("app")]
public sealed class AppCollection : ICollectionFixture<App> { }
