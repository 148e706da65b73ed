// Stand-in for Microsoft's WebView2 offline runtime installer, which can't be had here. Started with "/silent /install"
// it records a runtime version where Setup looks for the installed runtime (under Mono, its file registry) and exits 0.
using Microsoft.Win32;

static class WebView2Runtime {
	static int Main(string[] args) {
		if (args.Length != 2 || args[0] != "/silent" || args[1] != "/install") return 1;
		using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}"))
			key.SetValue("pv", "109.0.1518.78");
		return 0;
	}
}
