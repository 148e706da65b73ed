/*
 * Tests the app's online relay through two page requests. online-host starts a server reachable at
 * a loopback address and at a LAN invite address. online-post sends a body to a path on either and
 * returns the status and body.
 */
using System.Text.Json;
using Xunit;

// Needs a private IPv4 address on an Ethernet interface: tests/run.sh runs the tests in a network namespace with one.
[Collection("app")]
public sealed class OnlineTests {
	const string Room = "/rooms/0123456789abcdef0123456789abcdef";
	readonly App app;
	public OnlineTests(App app) { this.app = app; }

	/// <summary>
	/// Asserts only that the request itself went through; callers check the relay's status.
	/// </summary>
	JsonElement Post(string endpoint, string path, string body) {
		JsonElement reply = app.Ask("online-post", new { endpoint, path, body });
		Assert.True(reply.GetProperty("ok").GetBoolean(), reply.ToString());
		return reply.GetProperty("result");
	}

	static JsonElement Body(JsonElement result) => JsonDocument.Parse(result.GetProperty("body").GetString()).RootElement;

	[Fact]
	public void HostAndGuestShareARoom() {
		JsonElement hosted = app.Ask("online-host", new { mode = "lan" });
		Assert.True(hosted.GetProperty("ok").GetBoolean(), hosted.ToString());
		string local = hosted.GetProperty("result").GetProperty("local").GetString();
		string invite = hosted.GetProperty("result").GetProperty("invite").GetString();
		Assert.Matches("^http://127\\.0\\.0\\.1:[0-9]+$", local);
		Assert.Matches("^http://10\\.77\\.0\\.1:[0-9]+$", invite);
		// Hosting again must return the same addresses.
		Assert.Equal(hosted.GetProperty("result").ToString(), app.Ask("online-host", new { mode = "lan" }).GetProperty("result").ToString());

		// Through the invite address a room that does not exist yet gives 404. Only the local
		// address creates it, and its first message is marked host.
		Assert.Equal(404, Post(invite, Room, "{\"since\":0,\"message\":\"e2e4\"}").GetProperty("status").GetInt32());
		JsonElement created = Post(local, Room, "{\"since\":0,\"message\":\"e2e4\"}");
		Assert.Equal(200, created.GetProperty("status").GetInt32());
		Assert.Equal("{\"messages\":[{\"host\":true,\"message\":\"e2e4\"}],\"next\":1}", created.GetProperty("body").GetString());
		// since 1 skips the host's message, so the guest gets back only its own.
		JsonElement answered = Body(Post(invite, Room, "{\"since\":1,\"message\":\"e7e5\"}"));
		Assert.Equal("[{\"host\":false,\"message\":\"e7e5\"}]", answered.GetProperty("messages").ToString());
		Assert.Equal(2, Body(Post(local, Room, "{\"since\":0}")).GetProperty("messages").GetArrayLength());
		// A JSON array as the body, instead of an object, gives 400.
		Assert.Equal(400, Post(local, Room, "[\"e2e4\"]").GetProperty("status").GetInt32());
	}

	[Fact]
	public void RefusesOtherModesAndUnsafeEndpoints() {
		Assert.False(app.Ask("online-host", new { mode = "bluetooth" }).GetProperty("ok").GetBoolean());
		// A loopback endpoint that online-host did not start and a public host name must both be
		// refused.
		Assert.False(app.Ask("online-post", new { endpoint = "http://127.0.0.1:1/relay", path = Room, body = "{}" }).GetProperty("ok").GetBoolean());
		Assert.False(app.Ask("online-post", new { endpoint = "http://relay.example", path = Room, body = "{}" }).GetProperty("ok").GetBoolean());
	}
}
