/*
 * Hosts a local web page in a maximized WinForms window and bridges that page's script to native
 * services: engine search and installation, online hosting, speech, printing and screen reader
 * detection. After the form is shown, the browser gets three virtual hosts and may navigate only
 * within one origin. The page sends JSON requests, which Receive dispatches by action and answers
 * through Send with the request's id. Running searches are stored by id so that a later cancel
 * request can reach them. Closing sets a flag that stops further replies, then disposes the
 * services.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

sealed class Academy : Form {
	const string Origin = "https://chess-academy.example";
	const uint GetScreenReader = 0x0046;

	[DllImport("user32.dll", SetLastError = true)]
	static extern bool SystemParametersInfo(uint action, uint parameter, out int value, uint flags);

	/// <summary>
	/// Returns true when SystemParametersInfo succeeds and reports a nonzero value. Otherwise it
	/// returns true if a process with one of the listed names runs in this app's session. A process
	/// whose session cannot be read is skipped.
	/// </summary>
	static bool ScreenReaderActive() {
		int active;
		if (SystemParametersInfo(GetScreenReader, 0, out active, 0) && active != 0) return true;
		string[] names = new string[] {
			"nvda", "jfw", "jaws", "narrator", "nvda_slave", "SuperNova", "Dolphin"
		};
		int session = System.Diagnostics.Process.GetCurrentProcess().SessionId;
		foreach (string name in names) {
			foreach (System.Diagnostics.Process process in System.Diagnostics.Process.GetProcessesByName(name)) {
				// Every returned Process is disposed, whether or not it matches.
				using (process) {
					try { if (process.SessionId == session) return true; }
					catch (InvalidOperationException) {}
				}
			}
		}
		return false;
	}
	readonly WebView2 view = new WebView2();
	readonly JavaScriptSerializer json = new JavaScriptSerializer();
	readonly Engines engines;
	readonly OnlineHost online;
	/// <summary>
	/// Only one search may be pending per id: a second Add with the same id throws, and the outer
	/// catch in Receive turns that into an error reply.
	/// </summary>
	readonly Dictionary<int, CancellationTokenSource> searches = new Dictionary<int, CancellationTokenSource>();
	/// <summary>
	/// Late-bound COM object, created on the first non-empty Speak call.
	/// </summary>
	dynamic voice;
	bool closing;

	public Academy() {
		engines = new Engines(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Chess Academy"));
		online = new OnlineHost(engines);
		Text = "Chess Academy";
		Width = 1220;
		Height = 910;
		MinimumSize = new Size(640, 520);
		WindowState = FormWindowState.Maximized;
		view.Dock = DockStyle.Fill;
		Controls.Add(view);
		Shown += async (sender, args) => {
			try {
				// The browser's user data goes in an Interface folder under engines.Root.
				CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(engines.Root, "Interface"));
				await view.EnsureCoreWebView2Async(environment);
				CoreWebView2 core = view.CoreWebView2;
				string graphics = Path.Combine(engines.Root, "Graphics");
				string sounds = Path.Combine(engines.Root, "Sounds");
				// The graphics and sounds folders are created before being mapped to their hosts.
				Directory.CreateDirectory(graphics);
				Directory.CreateDirectory(sounds);
				core.SetVirtualHostNameToFolderMapping("chess-academy.example", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ui"), CoreWebView2HostResourceAccessKind.Deny);
				core.SetVirtualHostNameToFolderMapping("art.chess-academy.example", graphics, CoreWebView2HostResourceAccessKind.DenyCors);
				core.SetVirtualHostNameToFolderMapping("sound.chess-academy.example", sounds, CoreWebView2HostResourceAccessKind.DenyCors);
				core.Settings.AreBrowserAcceleratorKeysEnabled = false;
				core.Settings.AreDefaultContextMenusEnabled = false;
				core.Settings.IsStatusBarEnabled = false;
				core.Settings.AreDevToolsEnabled = false;
				core.NavigationStarting += (s, e) => {
					Uri address;
					// Cancels any navigation whose scheme, host and port differ from Origin; for
					// example, the same host on port 8443 is refused.
					if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out address) || address.GetLeftPart(UriPartial.Authority) != Origin) e.Cancel = true;
				};
				core.NewWindowRequested += (s, e) => e.Handled = true;
				core.WebMessageReceived += Receive;
				core.Navigate(Origin + "/index.html");
				view.Focus();
			} catch (Exception error) {
				MessageBox.Show(this, "Chess Academy could not initialize.\n\n" + error.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
				Close();
			}
		};
		FormClosing += (s, e) => {
			// The flag is set before disposal, so replies from requests that finish later are
			// dropped by Send.
			closing = true;
			online.Dispose();
			engines.Dispose();
			// Empty text never creates a voice; an existing voice is handed the empty string.
			Speak("");
		};
	}

	void Speak(string text, int rate = 0) {
		try {
			// If the ProgID is not registered, voice stays null and the call does nothing; any
			// exception is swallowed.
			if ((object)voice == null && text.Length != 0 && Type.GetTypeFromProgID("SAPI.SpVoice") is Type speech) voice = Activator.CreateInstance(speech);
			if (voice != null) {
				// The rate is clamped to -5..5, so a request with rate 9 speaks at 5.
				voice.Rate = Math.Max(-5, Math.Min(5, rate));
				voice.Speak(text, 3);
			}
		} catch (Exception) {}
	}

	async void Receive(object sender, CoreWebView2WebMessageReceivedEventArgs args) {
		Uri source;
		// Messages whose source is outside Origin, and bodies that fail to deserialize, are
		// ignored without a reply.
		if (!Uri.TryCreate(args.Source, UriKind.Absolute, out source) || source.GetLeftPart(UriPartial.Authority) != Origin) return;
		Request request;
		try { request = json.Deserialize<Request>(args.WebMessageAsJson); }
		catch { return; }
		if (request == null) return;
		// Text of 4000 characters or more is dropped silently. The speak, exit, print and cancel
		// actions send no reply.
		if (request.action == "speak") { if ((request.text ?? "").Length < 4000) Speak(request.text ?? "", request.rate); return; }
		if (request.action == "exit") { Close(); return; }
		if (request.action == "print") { view.CoreWebView2.ShowPrintUI(CoreWebView2PrintDialogKind.System); return; }
		if (request.action == "creator") {
			try {
				System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://maker.example/") { UseShellExecute = true });
				Send(new { id = request.id, ok = true });
			} catch (Exception error) { Send(new { id = request.id, ok = false, error = error.Message }); }
			return;
		}
		if (request.action == "cancel") {
			CancellationTokenSource cancellation;
			// An unknown or finished id is ignored. Cancellation only signals the token passed to
			// engines.Search.
			if (searches.TryGetValue(request.id, out cancellation)) cancellation.Cancel();
			return;
		}
		try {
			if (request.action == "environment") {
				Send(new { id = request.id, ok = true, result = new { screenReader = ScreenReaderActive() } });
			} else if (request.action == "graphics") {
				await engines.InstallGraphics();
				Send(new { id = request.id, ok = true });
			} else if (request.action == "sounds") {
				await engines.InstallSounds();
				Send(new { id = request.id, ok = true });
			} else if (request.action == "packages") {
				Send(new { id = request.id, ok = true, result = engines.PackageStatus() });
			} else if (request.action == "online-host") {
				object result = await online.Start(request.mode);
				Send(new { id = request.id, ok = true, result = result });
			} else if (request.action == "online-post") {
				object result = await online.Post(request.endpoint, request.path, request.body);
				Send(new { id = request.id, ok = true, result = result });
			} else if (request.action == "install") {
				await engines.Install(request.engine);
				Send(new { id = request.id, ok = true });
			} else if (request.action == "search") {
				// The finally block removes the entry before the using block disposes the source,
				// so a later cancel never reaches a disposed source.
				using (CancellationTokenSource cancellation = new CancellationTokenSource()) {
					searches.Add(request.id, cancellation);
					try {
						SearchResult result = await engines.Search(request.engine, request.moves ?? "", request.milliseconds, request.skill, request.elite, request.fen, request.lines, cancellation.Token);
						Send(new { id = request.id, ok = true, result = result });
					} finally { searches.Remove(request.id); }
				}
			}
		} catch (Exception error) { Send(new { id = request.id, ok = false, error = error.Message }); }
	}

	void Send(object value) {
		// Nothing is posted once closing has begun or before the browser core exists.
		if (!closing && view.CoreWebView2 != null) view.CoreWebView2.PostWebMessageAsJson(json.Serialize(value));
	}
}
