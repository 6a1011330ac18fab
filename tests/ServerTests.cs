/*
 * The Updater and the server backup against the stand-in release and backup server, which this
 * class starts on a free port with its own data folder.
 */
namespace Midnight {
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

public sealed class StandInServer : IDisposable {
  public readonly string Url, Data=Install.Folder(); Process server;
  public string Release { get { return Path.Combine(Data,"release"); } }
  public StandInServer() {
    // Binding port 0 lets the system pick a free loopback port; the listener is stopped so that
    // the server can bind that port itself.
    var free=new TcpListener(IPAddress.Loopback,0); free.Start(); int port=((IPEndPoint)free.LocalEndpoint).Port; free.Stop();
    // Climbs one folder at a time from the test binaries until a folder holding stubs/server.py is
    // found.
    string script=AppDomain.CurrentDomain.BaseDirectory; while(!File.Exists(Path.Combine(script,"stubs","server.py"))) script=Path.GetDirectoryName(script.TrimEnd(Path.DirectorySeparatorChar));
    server=Process.Start(new ProcessStartInfo("python3","\""+Path.Combine(script,"stubs","server.py")+"\" "+port+" \""+Data+"\""){UseShellExecute=false,RedirectStandardOutput=true});
    // ReadLine blocks until the server prints its first line, so no test sends a request before
    // the server is serving.
    Assert.StartsWith("Serving",server.StandardOutput.ReadLine());
    // Url ends in "/", so the tests can append "release/manifest.json" and "backup/" to it
    // directly.
    Url="https://localhost:"+port+"/";
    ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;
  }
  public void Dispose() { server.Kill(); server.Dispose(); }
}

public class ServerTests : IClassFixture<StandInServer> {
  StandInServer server;
  public ServerTests(StandInServer s) { server=s; }
  Store Updating(Action<string> log=null) {
    // Each test gets a new install root whose ManifestUrl points at the shared server. The log
    // callback passes messages on only when a log is given.
    Store s=new Store(Install.New(new Config{ManifestUrl=server.Url+"release/manifest.json"}).Root,m=>{if(log!=null)log(m);});
    StandInClient.Install(server.Release,s.Config.ShardIndex,s.Config.ShardHost,s.Config.ShardPort);
    return s;
  }
  Store Backing() { Store s=Install.New(new Config{BackupUrl=server.Url+"backup/"}); s.New("Avatar"); return s; }
  static string[] Pending(Store s) { return Disk.Files(Path.Combine(s.Root,"Pending")); }

  [Fact] public void FirstInstallDownloadsEveryListedFile() {
    Store s=Updating();
    new Updater(s).Run();
    // Every file in the release folder must reach the client folder with identical bytes.
    foreach(string f in Directory.GetFiles(server.Release)) Assert.Equal(File.ReadAllBytes(f),File.ReadAllBytes(Path.Combine(s.Client,Path.GetFileName(f))));
    ClientContract.Validate(s);
  }

  [Fact] public void DownloadWithAWrongHashIsRolledBackAndRefused() {
    Store s=Updating(); new Updater(s).Run();
    byte[] installed=File.ReadAllBytes(Path.Combine(s.Client,"ART.MUL"));
    // Changing the release's ART.MUL makes the next Run fetch it.
    string art=Path.Combine(server.Release,"ART.MUL"); File.WriteAllText(art,"new art");
    // The log hook rewrites the file again once its download begins, so the bytes received no
    // longer match the manifest entry and Net.Download refuses them.
    s=new Store(s.Root,m=>{if(m=="Downloading ART.MUL")File.WriteAllText(art,"art changed after the manifest");});
    Assert.Throws<IOException>(()=>new Updater(s).Run());
    Assert.Equal(installed,File.ReadAllBytes(Path.Combine(s.Client,"ART.MUL")));
    Assert.False(File.Exists(Path.Combine(s.Root,"update-transaction.json")));
    // Builds a journal by hand for folder "big", whose backed-up ART.MUL is 2147483648 bytes.
    // Recover must put that copy back into the client folder at full length.
    string backup=Path.Combine(s.Root,"Updates","big","old","ART.MUL"); Directory.CreateDirectory(Path.GetDirectoryName(backup));
    using(var f=File.Create(backup)) f.SetLength(2147483648L);
    Disk.Save(Path.Combine(s.Root,"update-transaction.json"),new Transaction{Folder="big",Files=new[]{new Entry{path="ART.MUL"}},Existing=new[]{"ART.MUL"}});
    try { new Updater(s).Recover(); Assert.Equal(2147483648L,new FileInfo(Path.Combine(s.Client,"ART.MUL")).Length); } finally { File.Delete(backup); File.Delete(Path.Combine(s.Client,"ART.MUL")); }
  }

  [Fact] public void UnlistedExecutableGoesToQuarantine() {
    Store s=Updating(); new Updater(s).Run();
    // A file the manifest does not list, with an .exe name.
    File.WriteAllText(Path.Combine(s.Client,"extra.exe"),"stray");
    new Updater(s).Run();
    Assert.False(File.Exists(Path.Combine(s.Client,"extra.exe")));
    // The next Run moves it under Root/Quarantine, where exactly one file is expected, with a name
    // ending in -extra.exe.
    Assert.EndsWith("-extra.exe",Disk.Files(Path.Combine(s.Root,"Quarantine")).Single());
    ClientContract.Validate(s);
  }

  [Fact] public void RegisterGetsAPersonalToken() {
    Store s=Backing(); s.Register();
    string token=File.ReadAllText(Path.Combine(s.Root,"backup-token"));
    // The saved token must be one of the lines the server recorded in its tokens file.
    Assert.Contains(token,File.ReadAllLines(Path.Combine(server.Data,"tokens")));
  }

  [Fact] public void UploadPendingSendsSavedStatesOnce() {
    // With BackupUrl set, Import queues exactly one pending state holding the byte 7.
    Store s=Backing(); s.Import("Avatar",Install.File(new byte[]{7}));
    s.Register(); s.UploadPending();
    string token=File.ReadAllText(Path.Combine(s.Root,"backup-token"));
    // The server files uploads under backups/token/character, and exactly one state is expected
    // there.
    Assert.Equal(new byte[]{7},File.ReadAllBytes(Disk.Files(Path.Combine(server.Data,"backups",token,"Avatar")).Single()));
    Assert.Empty(Pending(s));
  }

  [Fact] public void RefusedUploadStaysPending() {
    // The token file already exists, so Register returns at once and the upload goes out with a
    // token the server does not know.
    Store s=Backing(); s.SetToken("unknown"); s.Import("Avatar",Install.File(new byte[]{7}));
    Assert.Throws<WebException>(()=>s.UploadPending());
    // UploadPending deletes a pending file only after its Send returns, so the refused state stays
    // queued.
    Assert.Single(Pending(s));
  }
}
}
