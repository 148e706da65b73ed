/*
 * Downloads pinned packages (piece images, sound effects, engine executables and standalone tools)
 * under Root and checks each against a fixed SHA-256 before it is moved into its final path. All
 * three installers wait on the same one-slot semaphore, so only one install runs at a time, and
 * each stages into a random folder or file beside its destination. Search installs or reuses an
 * engine, then starts a fresh process per call and talks UCI over redirected standard input and
 * output. Started processes are tracked so Dispose can cancel pending work through the lifetime
 * token and kill them.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

// Installs and runs third-party chess software only after verifying a fixed checksum. One gate
// prevents partial files from becoming an installed engine.
sealed class Engines : IDisposable
{
    /// <summary>
    /// One slot, shared by InstallAssets, Install and InstallTool, so two requests for the same
    /// package cannot both download and publish it.
    /// </summary>
    private readonly SemaphoreSlim installGate = new SemaphoreSlim(1);
    /// <summary>
    /// Cancelled only by Dispose; it aborts downloads, gate waits and searches.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new CancellationTokenSource();
    /// <summary>
    /// Used as a concurrent set of live engine processes; the byte value is ignored.
    /// </summary>
    private readonly ConcurrentDictionary<Process, byte> running = new ConcurrentDictionary<Process, byte>();
    public readonly string Root;
    public Engines(string root) { Root = root; }
    /// <summary>
    /// Each entry holds an id, a path relative to the host, and the expected lowercase SHA-256 hex;
    /// only the first entry names a zip entry, and the others are downloaded as the executable
    /// itself.
    /// </summary>
    private static readonly Release[] Releases = new[] {
        new Release("stockfish", "official-stockfish/Stockfish/releases/download/sf_19/stockfish-windows-x86-64-universal.zip", "3c8bf1f9ea66a09350a40df4f632288285ac206d99f33ab5842c408fc30b48a7", "stockfish/stockfish-windows-x86-64-universal.exe"),
        new Release("berserk", "jhonnold/berserk/releases/download/14/berserk-14-x86-64.exe", "84572e3f3c8fb345aebdc63a7658508edce16a6b5d4d144e5bd3d1bfdb909dbe"),
        new Release("smallbrain", "Disservin/Smallbrain/releases/download/7.0.0/smallbrain-x86-64.exe", "6b1db999efb0d5fd017ff261db7f6e086b50bc41aa2f3f4eade2298a0caf715f"),
        new Release("triumviratus", "Tors3/Triumviratus/releases/download/v8.1/Triumviratus_8.1_windows_universal.exe", "62d5604c059649a40b425f306e30f955cb7dd4196ad1b90ce17415d9129df04e"),
        new Release("reckless", "codedeliveryservice/Reckless/releases/download/v0.9.0/reckless-windows-generic.exe", "26f4eb1382fb1b3fff5fa599545ec38a9e6375bf48df3f3038b7cb5a7e685c34"),
        new Release("plenty", "Yoshie2000/PlentyChess/releases/download/b-v8.0.0/PlentyChess-8.0.0-windows-generic.exe", "a29fb8be1edb4bc961290bda03d06acc38a4ed35c2cf9ab235c7c8db0da38ad6"),
        new Release("pawnocchio", "JonathanHallstrom/pawnocchio/releases/download/v2.0.1/pawnocchio-2.0.1-windows-x86_64.exe", "9dd8180d92b0084edb7ff889d3669deef3e617be6824a739f852bc0a822636b6"),
        new Release("gaia", "jromang/gaiachess/releases/download/v4.4.4/gaiachess-windows-compat.exe", "e8644a6e23ab13fbdf569663da2d976f678531fac2210d6f657ecc4c81c3ccef"),
    };

    private sealed class Release
    {
        public readonly string Id,Url,Hash,Entry;
        /// <summary>
        /// Url gets the GitHub host prefix here; a null Entry means the download is the executable,
        /// otherwise it is a zip holding that entry path.
        /// </summary>
        public Release(string id,string url,string hash,string entry=null){Id=id;Url="https://github.com/"+url;Hash=hash;Entry=entry;}
    }

    /// <summary>
    /// Streams the whole file through SHA-256 and throws IOException on mismatch, before anything
    /// is extracted or moved.
    /// </summary>
    private static void Verify(string path,string expected)
    {
        using(var hash=SHA256.Create())using(var stream=File.OpenRead(path)){
            // BitConverter gives text like "3C-8B"; dropping dashes and lowercasing yields "3c8b"
            // to match the lowercase constants.
            string actual=BitConverter.ToString(hash.ComputeHash(stream)).Replace("-","").ToLowerInvariant();
            if(actual!=expected)throw new IOException("The download did not match its SHA-256 checksum.");
        }
    }
    private async Task Download(string url,string target)
    {
        // The registration makes Dispose abort an in-flight download; it is released together with
        // the client.
        using(var client=new WebClient())
        using(lifetime.Token.Register(client.CancelAsync)){
            client.Headers[HttpRequestHeader.UserAgent]="Chess-Academy/1.0";
            await client.DownloadFileTaskAsync(new Uri(url),target);
        }
    }
    public Task InstallGraphics()
    {
        var files=new System.Collections.Generic.Dictionary<string,string>();
        // Two colours times six pieces gives 12 entries such as "wK.png", each mapping an archive
        // path to a flat file name; the license makes 13.
        foreach(char color in "wb")foreach(char piece in "KQRBNP"){string file=color+""+piece+".png";files.Add("img/chesspieces/wikipedia/"+file,file);}
        files.Add("LICENSE.md","LICENSE.md");
        return InstallAssets("Graphics","chessboard-1.0.0","https://chessboardjs.com/releases/chessboardjs-1.0.0.zip","ccdc5a632157ab974349309c2e9e2344d26ee2512d476a35c791a8a97b6d6250",files);
    }
    public Task InstallSounds()
    {
        // Archive sound files are renamed after the game events that play them.
        var files=new System.Collections.Generic.Dictionary<string,string>{
            {"Audio/click_001.ogg","select.ogg"},{"Audio/drop_001.ogg","move.ogg"},{"Audio/drop_003.ogg","capture.ogg"},
            {"Audio/bong_001.ogg","check.ogg"},{"Audio/error_002.ogg","invalid.ogg"},{"Audio/confirmation_001.ogg","success.ogg"},
            {"Audio/error_004.ogg","clock.ogg"},{"Audio/confirmation_003.ogg","end.ogg"},{"License.txt","LICENSE.txt"}};
        return InstallAssets("Sounds","kenney-interface-1.0","https://opengameart.org/sites/default/files/kenney_interfaceSounds.zip","f2193d072726d6758a5f7871b2dcc54dcce0d5c35c6f0a62f92549b327c81232",files);
    }
    /// <summary>
    /// Reports only final paths, which exist only after a verified move, so an interrupted staging
    /// never counts as installed.
    /// </summary>
    public object PackageStatus()
    {
        return new{
            Graphics=Directory.Exists(Path.Combine(Root,"Graphics","chessboard-1.0.0")),
            Sounds=Directory.Exists(Path.Combine(Root,"Sounds","kenney-interface-1.0")),
            Engines=Releases.Where(r=>File.Exists(EnginePath(r))).Select(r=>r.Id).ToArray()
        };
    }
    // Downloads, verifies, and publishes one pinned package. An installed package is reused on
    // later requests, while the staging directory is always removed even if the download is canceled.
    private async Task InstallAssets(string area,string version,string url,string hash,System.Collections.Generic.Dictionary<string,string> files)
    {
        // stage stays null until created, so the finally block deletes only what this call made.
        string folder=Path.Combine(Root,area),installed=Path.Combine(folder,version),stage=null;
        // Acquired before the try, so a cancelled wait never reaches the Release in finally.
        await installGate.WaitAsync(lifetime.Token);
        try{
            // Checked after taking the gate, so a caller that queued behind the same install
            // returns without downloading again.
            if(Directory.Exists(installed))return;
            // Staging inside the area folder keeps the later Directory.Move on the same volume,
            // which that method requires.
            Directory.CreateDirectory(folder);stage=Path.Combine(folder,Guid.NewGuid().ToString("N"));Directory.CreateDirectory(stage);
            string archive=Path.Combine(stage,"pack.zip");
            await Download(url,archive);
            // Hashing and extraction run on a worker thread.
            await Task.Run(()=>{
                Verify(archive,hash);
                string assets=Path.Combine(stage,"assets");Directory.CreateDirectory(assets);
                using(var package=ZipFile.OpenRead(archive))foreach(var item in files){
                    // Every mapped file is required; one missing entry fails the whole install and
                    // nothing is published.
                    var entry=package.GetEntry(item.Key);if(entry==null)throw new IOException("The asset package is missing an expected file.");
                    entry.ExtractToFile(Path.Combine(assets,item.Value));
                }
                // Checked just before publishing so that disposal does not leave a new install
                // behind.
                lifetime.Token.ThrowIfCancellationRequested();
                // Directory.Move throws if the destination exists, hence the recheck.
                if(!Directory.Exists(installed))Directory.Move(assets,installed);
            },lifetime.Token);
        }finally{
            // Recursive delete removes the archive and any unpublished assets; IOException is
            // swallowed so cleanup does not hide the original outcome.
            if(stage!=null){try{Directory.Delete(stage,true);}catch(IOException){}}
            installGate.Release();
        }
    }
    private string EnginePath(Release release)
    {
        // The folder is keyed by the first 8 hex digits of the hash, e.g. id "berserk" gives
        // Engines/berserk-84572e3f/berserk.exe, so a changed hash installs into a new folder.
        return Path.Combine(Root,"Engines",release.Id+"-"+release.Hash.Substring(0,8),release.Id+".exe");
    }
    // Downloads the pinned executable into a staging folder, verifies its checksum, and moves it
    // into place. An already installed executable is never replaced.
    public async Task<string> Install(string id)
    {
        // Unknown ids are rejected before the gate or the file system is touched, so only listed
        // ids form paths.
        Release release=Releases.FirstOrDefault(r=>r.Id==id);
        if(release==null)throw new ArgumentException("Choose an engine from the list.");
        string exe=EnginePath(release),installed=Path.GetDirectoryName(exe),stage=null;
        await installGate.WaitAsync(lifetime.Token);
        try{
            // Checked after taking the gate, so a queued duplicate request returns the path just
            // installed.
            if(File.Exists(exe))return exe;
            Directory.CreateDirectory(installed);
            stage=Path.Combine(installed,Guid.NewGuid().ToString("N"));Directory.CreateDirectory(stage);
            string archive=Path.Combine(stage,"download");
            await Download(release.Url,archive);
            await Task.Run(()=>{
                Verify(archive,release.Hash);
                // Without an Entry the verified download itself is the executable.
                string executable=archive;
                if(release.Entry!=null){
                    executable=Path.Combine(stage,"engine.exe");
                    using(var package=ZipFile.OpenRead(archive)){
                        // Only the named entry is extracted; the rest of the archive stays in
                        // staging and is deleted.
                        var entry=package.GetEntry(release.Entry);if(entry==null)throw new IOException("The expected Stockfish executable was missing.");
                        entry.ExtractToFile(executable);
                    }
                }
                lifetime.Token.ThrowIfCancellationRequested();
                // File.Move throws when the destination exists, so an existing executable is kept.
                if(!File.Exists(exe))File.Move(executable,exe);
            },lifetime.Token);
            return exe;
        }finally{
            if(stage!=null){try{Directory.Delete(stage,true);}catch(IOException){}}
            installGate.Release();
        }
    }
    // Installs an independently pinned application. Staging and checksum verification reuse the
    // same boundaries as the engines above.
    public async Task<string> InstallTool(string name,string url,string hash){
        // name goes straight into the path; the stage here is a single file, not a folder.
        string folder=Path.Combine(Root,"Online"),exe=Path.Combine(folder,name+".exe"),stage=null;
        await installGate.WaitAsync(lifetime.Token);
        try{
            if(File.Exists(exe))return exe;
            Directory.CreateDirectory(folder);stage=Path.Combine(folder,Guid.NewGuid().ToString("N")+".download");
            await Download(url,stage);
            // Tools need no extraction, so only verification runs on the worker.
            await Task.Run(()=>{Verify(stage,hash);},lifetime.Token);
            if(!File.Exists(exe))File.Move(stage,exe);
            return exe;
        }finally{
            // After a successful move the staged file is gone, and deleting a missing file does
            // not throw.
            if(stage!=null)try{File.Delete(stage);}catch(IOException){}
            installGate.Release();
        }
    }
    /// <summary>
    /// Skips id, option and other lines until one equals expected after trimming; end of output, as
    /// when the process exits or is killed by the timeout, raises IOException.
    /// </summary>
    private static void ReadUntil(Process p,string expected)
    {
        string line;
        while((line=p.StandardOutput.ReadLine())!=null)if(line.Trim()==expected)return;
        throw new IOException("The engine could not complete its UCI handshake.");
    }
    // Performs one UCI search in isolation. Each search starts its own engine process, so concurrent
    // analysis cannot interleave commands or receive another search's result.
    public async Task<SearchResult> Search(string id,string moves,int ms,int skill,bool elite=false,string fen=null,int lines=1,CancellationToken cancellation=default(CancellationToken))
    {
        // Accepts empty text or space-separated coordinate moves like "e2e4 e7e5" or "e7e8q"; \z
        // rejects a trailing newline, so no extra UCI command can be appended to the position
        // line.
        if(moves.Length>7000||!Regex.IsMatch(moves,@"^(?:[a-h][1-8][a-h][1-8][qrbn]?(?:\x20[a-h][1-8][a-h][1-8][qrbn]?)*)?\z"))throw new ArgumentException("Invalid move history.");
        // Checks only the layout of the six FEN fields, not whether the position is legal.
        if(!string.IsNullOrEmpty(fen)&&!Regex.IsMatch(fen,@"^(?:[prnbqkPRNBQK1-8]{1,8}/){7}[prnbqkPRNBQK1-8]{1,8} [wb] (?:-|[KQkq]{1,4}) (?:-|[a-h][36]) [0-9]{1,6} [0-9]{1,6}\z"))throw new ArgumentException("Invalid starting position.");
        ms=Math.Max(50,Math.Min(elite?120000:10000,ms));lines=Math.Max(1,Math.Min(3,lines));skill=Math.Max(0,Math.Min(20,skill));
        // Even when already installed this takes the gate, so a search waits behind any running
        // download.
        string exe=await Install(id);
        return await Task.Run(()=>{
            lifetime.Token.ThrowIfCancellationRequested();
            cancellation.ThrowIfCancellationRequested();
            using(var process=new Process())
            {
                process.StartInfo=new ProcessStartInfo(exe){WorkingDirectory=Path.GetDirectoryName(exe),UseShellExecute=false,CreateNoWindow=true,RedirectStandardInput=true,RedirectStandardOutput=true,RedirectStandardError=true};
                // Standard error is drained and discarded so the engine cannot stall on a full
                // error pipe.
                process.ErrorDataReceived+=delegate(object s,DataReceivedEventArgs e){};
                process.Start();
                process.BeginErrorReadLine();
                // Registered so Dispose can kill it while its search is blocked on reads.
                running.TryAdd(process,0);
                try{
                    using(var timeout=CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token,cancellation))
                    {
                        // Deadline is the move time plus 10 s, e.g. ms 1000 is killed after 11000
                        // ms; the link also fires on disposal or caller cancellation.
                        timeout.CancelAfter(ms+10000);
                        // Killing the process closes its output, so a blocked ReadLine returns
                        // null and the search fails with IOException instead of hanging.
                        using(timeout.Token.Register(()=>{Stop(process);}))
                        {
                            var stream=process.StandardInput;
                            stream.AutoFlush=true;
                            stream.WriteLine("uci");
                            ReadUntil(process,"uciok");
                            // Elite uses one thread fewer than the cores, from 1 to 8: 4 cores
                            // give 3, 16 give 8, 1 gives 1.
                            stream.WriteLine("setoption name Threads value "+(elite?Math.Max(1,Math.Min(8,Environment.ProcessorCount-1)):1));
                            stream.WriteLine("setoption name Hash value "+(elite?256:32));
                            if(lines>1)stream.WriteLine("setoption name MultiPV value "+lines);
                            // Only this id receives the skill level; for the others the clamped
                            // skill is unused.
                            if(id=="stockfish")stream.WriteLine("setoption name Skill Level value "+skill);
                            stream.WriteLine("isready");
                            ReadUntil(process,"readyok");
                            // E.g. "position startpos moves e2e4 e7e5" or "position fen <fen>
                            // moves ...".
                            stream.WriteLine("position "+(string.IsNullOrEmpty(fen)?"startpos":"fen "+fen)+(moves.Length==0?"":" moves "+moves));
                            stream.WriteLine("go movetime "+ms);
                            // Slot i holds multipv i+1; slot 0 is result itself.
                            var result=new SearchResult();var alternatives=new SearchResult[lines];string line;
                            while((line=process.StandardOutput.ReadLine())!=null)
                            {
                                if(line.StartsWith("bestmove ")){result.move=line.Split(' ')[1];result.alternatives=alternatives.Skip(1).Where(v=>v!=null).ToArray();return result;}
                                if(!line.StartsWith("info "))continue;
                                // Info lines lacking pv or depth, such as progress reports, are
                                // skipped; score is optional.
                                var pv=Regex.Match(line,@"\bpv (.+)$");
                                var depth=Regex.Match(line,@"\bdepth (\d+)");
                                var score=Regex.Match(line,@"\bscore (cp|mate) (-?\d+)");
                                if(!pv.Success||!depth.Success)continue;
                                var multipv=Regex.Match(line,@"\bmultipv (\d+)");
                                // A line without multipv counts as the principal line.
                                int index=multipv.Success?int.Parse(multipv.Groups[1].Value)-1:0;
                                if(index<0||index>=alternatives.Length)continue;
                                // Later info lines overwrite earlier ones for the same slot, so
                                // each keeps the latest report.
                                var record=index==0?result:new SearchResult();record.line=pv.Groups[1].Value;record.depth=int.Parse(depth.Groups[1].Value);if(score.Success)record.score=score.Groups[1].Value+" "+score.Groups[2].Value;alternatives[index]=record;
                            }
                            // Output closed without bestmove, e.g. after a timeout or cancellation
                            // kill.
                            throw new IOException("The engine ended its search without returning a move.");
                        }
                    }
                }
                finally{Stop(process);byte ignored;running.TryRemove(process,out ignored);}
            }
        });
    }
    /// <summary>
    /// Ignores errors from a process that already exited or was never started, so it can run from
    /// both the timeout callback and finally.
    /// </summary>
    private static void Stop(Process p){try{if(!p.HasExited)p.Kill();}catch(InvalidOperationException){}catch(System.ComponentModel.Win32Exception){}}
    /// <summary>
    /// Cancelling first stops new searches and pending installs; each killed search then removes
    /// its process in its own finally.
    /// </summary>
    public void Dispose(){lifetime.Cancel();foreach(var p in running.Keys)Stop(p);}
}
