using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

// Owns the bundled relay process and optional temporary internet tunnel.
sealed class OnlineHost : System.IDisposable
{
    const string NodeUrl = "https://nodejs.org/dist/v24.22.3/win-x64/node.exe";
    const string NodeHash = "86fc4785327db5f5c7558dc6156c543b433c313e813a222e088086222ab4afa6";
    const string TunnelUrl = "https://github.com/cloudflare/cloudflared/releases/download/2026.11.2/cloudflared-windows-amd64.exe";
    const string TunnelHash = "555b46c85582461d189cac30d14ad05480d612613801be9f110b8ce08c5b2113";
    readonly Engines packages;
    readonly Dictionary<string, Relay> relays;
    readonly SemaphoreSlim gate;
    readonly HttpClient http;
    bool disposed;

    public OnlineHost(Engines packages)
    {
        relays = new Dictionary<string, Relay>();
        gate = new SemaphoreSlim(1);
        // Redirects and ambient state are intentionally unavailable.
        http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false, UseDefaultCredentials = false });
        // Every request, including each health probe, gives up after 8 seconds.
        http.Timeout = System.TimeSpan.FromSeconds(8);
        // Responses larger than 256 KiB fail instead of being buffered.
        http.MaxResponseContentBufferSize = 256 * 1024;
        this.packages = packages;
    }

    static bool PrivateAddress(IPAddress ip)
    {
        // IPv6 is always rejected here, so Post refuses plain-http IPv6 hosts and LanAddress never
        // picks one.
        if (ip.AddressFamily != AddressFamily.InterNetwork) return false;
        byte[] b = ip.GetAddressBytes();
        // Accepts 127/8, 10/8, 172.16/12, 192.168/16 and 100.64/10. The last test masks the top
        // two bits of the second byte, so 100.100.x.x passes (100 & 192 = 64) and 100.128.x.x does
        // not.
        return b[0] == 127 || b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] <= 31) ||
            (b[0] == 192 && b[1] == 168) || (b[0] == 100 && (b[1] & 192) == 64);
    }

    static string LanAddress()
    {
        // OrderBy sorts false before true, so interfaces with a default gateway are tried first.
        // The first private, non-loopback IPv4 address wins.
        IPAddress address = NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == OperationalStatus.Up && (n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 || n.NetworkInterfaceType == NetworkInterfaceType.Ethernet)).OrderBy(n => n.GetIPProperties().GatewayAddresses.Count == 0).SelectMany(n => n.GetIPProperties().UnicastAddresses).Select(a => a.Address).FirstOrDefault(ip => PrivateAddress(ip) && !IPAddress.IsLoopback(ip));
        if (address == null) throw new IOException("No usable local network address was found.");
        return address.ToString();
    }

    static Process Begin(string exe, string arguments, string directory, System.Action<string> onLine, string key = null)
    {
        var process = new Process { StartInfo = new ProcessStartInfo(exe, arguments)
        {
            UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = directory,
            RedirectStandardOutput = true, RedirectStandardError = true
        } };
        if (key != null) process.StartInfo.EnvironmentVariables["CHESS_ACADEMY_RELAY_KEY"] = key;
        process.OutputDataReceived += (s, e) => { if (e.Data != null) onLine(e.Data); };
        process.ErrorDataReceived += (s, e) => { if (e.Data != null) onLine(e.Data); };
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return process;
    }

    static bool Alive(Process process)
    {
        if (process == null) return false;
        try { return !process.HasExited; }
        catch (System.InvalidOperationException) { return false; }
    }

    static void Stop(Process process)
    {
        if (process == null) return;
        // Win32Exception is ignored because the process may exit between the check and Kill. The
        // handle is disposed either way.
        try { if (Alive(process)) process.Kill(); }
        catch (System.ComponentModel.Win32Exception) { }
        process.Dispose();
    }

    async Task<string> Ready(Task<string> task, Process process, int seconds, string failure)
    {
        // A malformed server could stream output forever without writing the
        // newline our reader needs. Race the reader against real process exit
        // and a hard startup deadline instead of trusting output cadence/EOF.
        for (int i = 0; i < seconds * 5; i++)
        {
            // This polls every 200 ms for seconds * 5 rounds. For example, 12 seconds gives 60
            // checks, and it returns as soon as the marker line arrives.
            if (await Task.WhenAny(task, Task.Delay(200)) == task) return await task;
            // Disposal or child exit ends the wait early with the same failure message as a
            // timeout.
            if (disposed || !Alive(process)) break;
        }
        throw new IOException(failure);
    }

    static object Endpoints(Relay relay)
    {
        return new { local = relay.local, invite = relay.invite };
    }

    public async Task<object> Start(string mode)
    {
        if (mode != "lan" && mode != "internet") throw new System.ArgumentException("Choose local network or internet.");
        await gate.WaitAsync();
        try
        {
            if (disposed) throw new System.ObjectDisposedException("OnlineHost");
            if (relays.TryGetValue(mode, out Relay existing))
            {
                // A dead child can still have stale cached links.  Revalidate
                // both processes before returning either URL to the renderer.
                if (Alive(existing.server) && (mode == "lan" || Alive(existing.tunnel))) return Endpoints(existing);
                lock (relays)
                {
                    Stop(existing.tunnel);
                    Stop(existing.server);
                    relays.Remove(mode);
                }
            }
            string lan = mode == "lan" ? LanAddress() : null;
            string node = await packages.InstallTool("node-24.22.3", NodeUrl, NodeHash);
            string cloudflared = mode == "internet" ? await packages.InstallTool("cloudflared-2026.11.2", TunnelUrl, TunnelHash) : null;
            // Dispose does not take the gate, so it can run during the installs awaited above.
            if (disposed) throw new System.ObjectDisposedException("OnlineHost");
            string directory = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "online");
            var relay = new Relay();
            // Generated from a CSPRNG and configured on the child only.  It is
            // never exposed to the renderer, written to disk, or logged.
            using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create())
            {
                byte[] bytes = new byte[16];
                rng.GetBytes(bytes);
                // 16 random bytes become 32 lowercase hex characters.
                relay.key = string.Concat(bytes.Select(b => b.ToString("x2")));
            }
            // The relay is registered before any child starts, so a Dispose during the awaits
            // below still kills whatever has been launched.
            lock (relays) relays.Add(mode, relay);
            bool started = false;
            try
            {
                var portReply = new TaskCompletionSource<string>();
                relay.server = Begin(node, mode == "lan" ? "relay.mjs --lan" : "relay.mjs", directory, line =>
                {
                    // Only an exact "READY <port>" line counts. Other relay output is ignored.
                    Match port = Regex.Match(line, "^READY ([0-9]{1,5})$");
                    // TrySetResult makes repeated markers harmless, because the first one wins.
                    if (port.Success) portReply.TrySetResult(port.Groups[1].Value);
                }, relay.key);
                string port = await Ready(portReply.Task, relay.server, 12,
                    "The local chess relay did not start.");
                relay.local = "http://127.0.0.1:" + port;
                if (mode == "lan") relay.invite = "http://" + lan + ":" + port;
                else
                {
                    // A Dispose during the wait above must not be followed by a new child.
                    if (disposed) throw new System.ObjectDisposedException("OnlineHost");
                    var linkReply = new TaskCompletionSource<string>();
                    relay.tunnel = Begin(cloudflared,
                        "tunnel --no-autoupdate --protocol http2 --url " + relay.local, directory, line =>
                        {
                            Match link = Regex.Match(line, "https://[a-z0-9][a-z0-9-]+\\.trycloudflare\\.com");
                            // Only the first trycloudflare link printed is used as the invite.
                            if (link.Success) linkReply.TrySetResult(link.Value);
                        });
                    relay.invite = await Ready(linkReply.Task, relay.tunnel, 40,
                        "The temporary internet relay could not connect. Try again, use a configured server, or choose local network.");
                    // Worst case is the 12-second pause plus 24 rounds of up to 8 s request
                    // timeout and 2.5 s delay each.
                    await WaitForTunnel(relay.invite);
                }
                started = true;
                return Endpoints(relay);
            }
            finally
            {
                // On any exception or timeout, or after a Dispose, both children are killed and the
                // mode slot is freed, so the next Start begins from scratch.
                lock (relays) if (!started || disposed)
                {
                    Stop(relay.tunnel);
                    Stop(relay.server);
                    relays.Remove(mode);
                }
            }
        }
        finally { gate.Release(); }
    }

    async Task WaitForTunnel(string endpoint)
    {
        // A public tunnel link may resolve before the host's DNS record exists.
        await Task.Delay(12000);
        for (int i = 0; i < 24 && !disposed; i++)
        {
            try
            {
                using (var response = await http.GetAsync(endpoint + "/health"))
                    if (response.IsSuccessStatusCode && await response.Content.ReadAsStringAsync() == "Chess Academy relay") return;
            }
            // Cloudflare's public hostname can briefly publish and then vanish
            // while its DNS edge converges.  Keep watching the exact endpoint
            // the renderer was given instead of treating one outage as failure.
            catch (HttpRequestException) { }
            catch (TaskCanceledException) { }
            await Task.Delay(2500);
        }
        throw new IOException("The internet invite was issued but the relay did not become reachable.");
    }

    public async Task<object> Post(string endpoint, string path, string body)
    {
        System.Uri url;
        // The endpoint must be a bare origin, and path must be exactly /rooms/ followed by 32
        // lowercase hex characters. The body is capped at 4096 characters.
        if (!(System.Uri.TryCreate(endpoint, System.UriKind.Absolute, out url) && url.UserInfo == "" &&
            url.AbsolutePath == "/" && url.Query == "" && url.Fragment == "" &&
            Regex.IsMatch(path ?? "", "^/rooms/[0-9a-f]{32}\\z") && body != null && body.Length <= 4096))
            throw new System.ArgumentException("Invalid chess relay address or message.");
        IPAddress ip;
        // Plain http is allowed only for a literal private IPv4 host. A hostname over http is
        // rejected.
        if (url.Scheme != "https" && (url.Scheme != "http" || !IPAddress.TryParse(url.Host, out ip) || !PrivateAddress(ip)))
            throw new System.ArgumentException("Use HTTPS for internet servers or a private IPv4 address for local play.");
        using (var request = new HttpRequestMessage(HttpMethod.Post, new System.Uri(url, path)))
        {
            request.Content = new StringContent(body, Encoding.UTF8, "application/json");
            // Attach the key only for a relay this host started; the key
            // never enters renderer storage.
            Relay relay;
            lock (relays) relay = relays.Values.FirstOrDefault(r => r.local == url.GetLeftPart(System.UriPartial.Authority));
            if (relay != null) request.Headers.Add("X-Chess-Host", relay.key);
            using (var response = await http.SendAsync(request))
            {
                return new { status = (int)response.StatusCode, body = await response.Content.ReadAsStringAsync() };
            }
        }
    }

    public void Dispose()
    {
        lock (relays)
        {
            if (disposed) return;
            disposed = true;
            // This does not wait on the gate, but the lock keeps a Start still in progress from
            // changing the relays meanwhile; it notices the disposed flag at its next check.
            foreach (Relay relay in relays.Values) { Stop(relay.tunnel); Stop(relay.server); }
            relays.Clear();
        }
        http.Dispose();
    }

    sealed class Relay
    {
        public Process server, tunnel;
        public string local, invite, key;
    }
}
