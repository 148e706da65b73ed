/*
 * Exercises the running app through the shared App fixture. Each test posts page requests and
 * checks the JSON replies, or waits for lines the app's WebView2 control writes to standard error.
 * A reply carries ok, then result on success or error with a message. ExitTests builds an App of
 * its own outside the collection, so closing it leaves the shared instance running.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using Xunit;

[Collection("app")]
public sealed class AppTests {
	readonly App app;
	public AppTests(App app) { this.app = app; }

	static void Refused(JsonElement reply, string error) {
		Assert.False(reply.GetProperty("ok").GetBoolean());
		Assert.Equal(error, reply.GetProperty("error").GetString());
	}

	[Fact]
	public void StartLoadsThePageAndCancelsNavigationAway() {
		Assert.True(app.Reported("Page loaded: https://chess-academy.example/index.html"));
		// A line that is not JSON is taken as a navigation, which the app is expected to cancel.
		app.Send("https://elsewhere.example/index.html");
		Assert.True(app.Reported("Navigation cancelled: https://elsewhere.example/index.html"));
	}

	[Fact]
	public void PrintOpensTheSystemDialog() {
		app.Post("print");
		Assert.True(app.Reported("Print dialog: System"));
	}

	[Fact]
	public void EnvironmentAnswersWithoutUser32() {
		Assert.False(app.Ask("environment").GetProperty("ok").GetBoolean());
	}

	[Fact]
	public void PackagesListThePlacedEngine() {
		JsonElement reply = app.Ask("packages");
		Assert.True(reply.GetProperty("ok").GetBoolean());
		JsonElement result = reply.GetProperty("result");
		Assert.False(result.GetProperty("Graphics").GetBoolean());
		Assert.Equal(new[] { "stockfish" }, result.GetProperty("Engines").EnumerateArray().Select(e => e.GetString()));
	}

	[Fact]
	public void GraphicsEndInTheDownloadErrorAndLeaveNothingBehind() {
		Assert.False(app.Ask("graphics").GetProperty("ok").GetBoolean());
		// GetFileSystemEntries throws if the folder is missing, so the failed download must leave
		// Graphics present and empty.
		Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(app.Data, "Chess Academy", "Graphics")));
		Assert.False(app.Ask("packages").GetProperty("result").GetProperty("Graphics").GetBoolean());
	}

	[Fact]
	public void InstallRefusesAnUnknownEngineAndReusesAnInstalledOne() {
		Refused(app.Ask("install", new { engine = "unknown" }), "Choose an engine from the list.");
		Assert.True(app.Ask("install", new { engine = "stockfish" }).GetProperty("ok").GetBoolean());
	}

	[Fact]
	public void SearchReturnsAMoveAndAlternatives() {
		JsonElement reply = app.Ask("search", new { engine = "stockfish", moves = "e2e4 e7e5", milliseconds = 300, skill = 20, lines = 2 });
		Assert.True(reply.GetProperty("ok").GetBoolean(), reply.ToString());
		JsonElement result = reply.GetProperty("result");
		Assert.Matches("^[a-h][1-8][a-h][1-8][qrbn]?$", result.GetProperty("move").GetString());
		Assert.StartsWith(result.GetProperty("move").GetString(), result.GetProperty("line").GetString());
		JsonElement alternative = Assert.Single(result.GetProperty("alternatives").EnumerateArray());
		// With lines = 2, exactly one alternative is expected, and its first move must differ from
		// the best line's.
		Assert.NotEqual(result.GetProperty("line").GetString().Split(' ')[0], alternative.GetProperty("line").GetString().Split(' ')[0]);
	}

	[Fact]
	public void SearchFromAPositionFindsTheMate() {
		// Black's king on g8 is boxed in by its own pawns on f7, g7 and h7, so the rook move a1a8
		// is mate in one.
		JsonElement reply = app.Ask("search", new { engine = "stockfish", fen = "6k1/5ppp/8/8/8/8/5PPP/R5K1 w - - 0 1", milliseconds = 300, skill = 20 });
		Assert.Equal("a1a8", reply.GetProperty("result").GetProperty("move").GetString());
		Assert.Equal("mate 1", reply.GetProperty("result").GetProperty("score").GetString());
	}

	[Fact]
	public void SearchRefusesABadHistoryOrPosition() {
		// Moves followed by a semicolon and more text must be refused with this message.
		Refused(app.Ask("search", new { engine = "stockfish", moves = "e2e4; quit" }), "Invalid move history.");
		Refused(app.Ask("search", new { engine = "stockfish", fen = "8/8/8 w - - 0 1" }), "Invalid starting position.");
	}

	[Fact]
	public void CancelStopsARunningSearch() {
		int id = app.Post("search", new { engine = "stockfish", milliseconds = 10000 });
		// The 10-second search is given 1.5 seconds to be running before it is cancelled.
		System.Threading.Thread.Sleep(1500);
		Stopwatch watch = Stopwatch.StartNew();
		// The cancel reuses the search's id; the search must then end in a failure reply within 5
		// seconds.
		app.Send("{\"id\":" + id + ",\"action\":\"cancel\"}");
		Assert.False(app.Reply(id).GetProperty("ok").GetBoolean());
		Assert.True(watch.ElapsedMilliseconds < 5000);
	}
}

public sealed class ExitTests {
	[Fact]
	public void ExitClosesTheApp() {
		// Dispose skips the exit request once the process has ended, then deletes this App's own
		// data folder.
		using (App app = new App()) {
			Assert.True(app.Reported("Page loaded:"));
			app.Post("exit");
			Assert.True(app.Process.WaitForExit(15000));
			Assert.Equal(0, app.Process.ExitCode);
		}
	}
}
