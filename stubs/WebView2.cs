// Stand-in for Microsoft's WebView2 control (NuGet package Microsoft.Web.WebView2), built into the app where the OS
// is not Windows, since the real control needs Windows. It draws no page: each line on standard input is what the
// loaded page would post (a line holding JSON) or an address it navigates to (any other line); what the app posts to
// the page comes out as one line on standard output; navigations and the print dialog are reported on standard error.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core {
	public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }
	public enum CoreWebView2PrintDialogKind { Browser, System }

	public sealed class CoreWebView2Environment {
		/// <summary>
		/// Always succeeds and ignores browserExecutableFolder, whereas WebView2 throws
		/// WebView2RuntimeNotFoundException when it finds no runtime.
		/// </summary>
		public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null) {
			if (userDataFolder != null) Directory.CreateDirectory(userDataFolder);
			return Task.FromResult(new CoreWebView2Environment());
		}
	}

	/// <summary>
	/// These only hold values and start false; in WebView2 each starts true and changes how the
	/// browser behaves.
	/// </summary>
	public sealed class CoreWebView2Settings {
		public bool AreBrowserAcceleratorKeysEnabled { get; set; }
		public bool AreDefaultContextMenusEnabled { get; set; }
		public bool IsStatusBarEnabled { get; set; }
		public bool AreDevToolsEnabled { get; set; }
	}

	public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs {
		public string Uri { get; internal set; }
		public bool Cancel { get; set; }
	}

	public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs {
		public bool Handled { get; set; }
	}

	public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs {
		public string Source { get; internal set; }
		public string WebMessageAsJson { get; internal set; }
	}

	public sealed class CoreWebView2 {
		readonly Control host;
		readonly Dictionary<string, string> folders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		string page;

		internal CoreWebView2(Control host) { this.host = host; Settings = new CoreWebView2Settings(); }

		public CoreWebView2Settings Settings { get; private set; }
		public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
#pragma warning disable 67 // no page here opens a window
		public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
#pragma warning restore 67
		public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

		/// <summary>
		/// accessKind is ignored, whereas WebView2 uses it to decide whether pages of other origins
		/// may load the folder's files.
		/// </summary>
		public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind) {
			folders[hostName] = folderPath;
		}

		public void Navigate(string uri) {
			CoreWebView2NavigationStartingEventArgs starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
			if (NavigationStarting != null) NavigationStarting(this, starting);
			if (starting.Cancel) { Console.Error.WriteLine("Navigation cancelled: " + uri); return; }
			Uri address;
			string folder;
			string file = Uri.TryCreate(uri, UriKind.Absolute, out address) && folders.TryGetValue(address.Host, out folder) ? Path.Combine(folder, Uri.UnescapeDataString(address.AbsolutePath).TrimStart('/')) : null;
			if (file == null || !File.Exists(file)) { Console.Error.WriteLine("Page not found: " + uri); return; }
			Console.Error.WriteLine("Page loaded: " + uri + " from " + file);
			if (page == null) new Thread(Listen) { IsBackground = true }.Start();
			page = uri;
		}

		void Listen() {
			string line;
			while ((line = Console.In.ReadLine()) != null) {
				string text = line.Trim();
				if (text.Length == 0) continue;
				try {
					host.BeginInvoke((Action)delegate {
						if ("{[\"".IndexOf(text[0]) < 0) Navigate(text);
						else if (WebMessageReceived != null) WebMessageReceived(this, new CoreWebView2WebMessageReceivedEventArgs { Source = page, WebMessageAsJson = text });
					});
				} catch (InvalidOperationException) { return; }
			}
		}

		public void PostWebMessageAsJson(string webMessageAsJson) {
			Console.Out.WriteLine(webMessageAsJson);
			Console.Out.Flush();
		}

		public void ShowPrintUI(CoreWebView2PrintDialogKind printDialogKind) {
			Console.Error.WriteLine("Print dialog: " + printDialogKind);
		}
	}
}

namespace Microsoft.Web.WebView2.WinForms {
	using Microsoft.Web.WebView2.Core;

	public class WebView2 : Control {
		public CoreWebView2 CoreWebView2 { get; private set; }

		/// <summary>
		/// environment is ignored, whereas WebView2 starts its browser process in the given
		/// environment.
		/// </summary>
		public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null) {
			if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this);
			return Task.FromResult(true);
		}
	}
}
