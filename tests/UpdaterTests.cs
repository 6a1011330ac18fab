/*
 * The Updater's local mode and manifest limits, ClientContract on the stand-in client, and the path
 * rule they rest on.
 */
namespace Midnight {
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

public class UpdaterTests {
  [Fact] public void LocalModeNeedsTheClientsFiles() {
    var log=new List<string>(); Store s=Install.New(null,log);
    // Before the client folder holds any client files, Run throws an IOException whose message
    // includes the client path. Once StandInClient.Install writes files built for the configured
    // shard, the same Run succeeds and logs a line starting with "Local test mode".
    Assert.Contains(s.Client,Assert.Throws<IOException>(()=>new Updater(s).Run()).Message);
    StandInClient.Install(s.Client,s.Config.ShardIndex,s.Config.ShardHost,s.Config.ShardPort);
    new Updater(s).Run();
    Assert.Contains(log,m=>m.StartsWith("Local test mode"));
  }

  /// <summary>
  /// Builds a manifest entry with a 64-character hash and a default size of 1.
  /// </summary>
  static Entry File(string path,long size=1) { return new Entry{path=path,size=size,sha256=new string('a',64)}; }
  /// <summary>
  /// Every manifest built by With starts with the top-level CLIENT.EXE and ART.MUL, then adds the
  /// extra entries.
  /// </summary>
  static Manifest With(params Entry[] extra) { return new Manifest{files=new[]{File("CLIENT.EXE"),File("ART.MUL")}.Concat(extra).ToArray()}; }
  [Fact] public void ValidateRefusesManifestsOutsideItsLimits() {
    string client=Install.Folder();
    // One 2147483648-byte entry under data is within the per-file limit.
    Updater.Validate(With(File("data/Map0.mul",2147483648L)),client);
    // Refused: null, no files, 2049 entries, a case-only duplicate of ART.MUL, a Backup path,
    // 2147483649 bytes, a 3-character hash, four 2147483648-byte files together though each alone
    // passes, ART.MUL only under data, and a path leaving the root.
    foreach(Manifest bad in new[]{null,new Manifest{files=new Entry[0]},new Manifest{files=Enumerable.Range(0,2049).Select(i=>File("f"+i)).ToArray()},
      With(File("art.mul")),With(File("Backup/player.dat")),With(File("big",2147483649L)),With(new Entry{path="x",size=1,sha256="abc"}),
      With(File("a",2147483648L),File("b",2147483648L),File("c",2147483648L),File("d",2147483648L)),new Manifest{files=new[]{File("CLIENT.EXE"),File("data/ART.MUL")}},With(File("../outside"))})
      Assert.Throws<IOException>(()=>Updater.Validate(bad,client));
  }

  [Fact] public void ClientContractAcceptsOnlyAClientBuiltForTheConfiguredShard() {
    Store s=Install.New(new Config{ShardIndex=1,ShardPort=2594});
    StandInClient.Install(s.Client,1,s.Config.ShardHost,2594);
    ClientContract.Validate(s);
    // Each config reuses the same client folder but changes either the shard index or the port.
    foreach(Config other in new[]{new Config{ShardIndex=2,ShardPort=2594},new Config{ShardIndex=1,ShardPort=2593},new Config{ShardIndex=3,ShardPort=2594}})
      Assert.Throws<IOException>(()=>ClientContract.Validate(Install.New(new Config{ClientDirectory=s.Client,ShardIndex=other.ShardIndex,ShardPort=other.ShardPort})));
    // Rewriting a single byte at a fixed offset in CLIENT.EXE makes an otherwise matching install
    // fail.
    string exe=Path.Combine(s.Client,"CLIENT.EXE"); byte[] f=System.IO.File.ReadAllBytes(exe); f[0x23636]=0x90; System.IO.File.WriteAllBytes(exe,f);
    Assert.Throws<IOException>(()=>ClientContract.Validate(s));
  }

  [Fact] public void UnderKeepsPathsInsideTheirRoot() {
    string root=Install.Folder();
    // A forward-slash relative path resolves to a platform path under the root.
    Assert.Equal(Path.Combine(root,"data","a.mul"),Disk.Under(root,"data/a.mul"));
    foreach(string bad in new[]{"../x","data/../../x",Path.GetFullPath("/etc/passwd"),"",".."}) Assert.Throws<IOException>(()=>Disk.Under(root,bad));
  }
}
}
