/*
 * Character profiles and play sessions through Store, laid out in a new install root as the
 * launcher's own Store is.
 */
namespace Midnight {
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

/// <summary>
/// Helpers that lay out throwaway install roots in the temp folder.
/// </summary>
public static class Install {
  /// <summary>
  /// A new Guid in each name gives every call its own folder.
  /// </summary>
  public static string Folder() { string d=Path.Combine(Path.GetTempPath(),"midnight-"+Guid.NewGuid().ToString("N")); Directory.CreateDirectory(d); return d; }
  /// <summary>
  /// A Store on a new root, with c saved as its launcher.json when given.
  /// </summary>
  public static Store New(Config c=null,List<string> log=null) { string root=Folder(); if(c!=null) Disk.Save(Path.Combine(root,"launcher.json"),c); return new Store(root,m=>{if(log!=null)lock(log)log.Add(m);}); }
  /// <summary>
  /// The file is called player.dat and sits in a folder of its own; Import reads only its bytes.
  /// </summary>
  public static string File(byte[] data) { string f=Path.Combine(Folder(),"player.dat"); System.IO.File.WriteAllBytes(f,data); return f; }
  public static byte[] Dat(Store s,string name) { return System.IO.File.ReadAllBytes(Path.Combine(s.Profile(name),"player.dat")); }
  /// <summary>
  /// Backups are ordered by file name, which is time order because Store stamps are written as
  /// yyyyMMdd-HHmmss-fffffff.
  /// </summary>
  public static byte[][] Backups(Store s,string name) { return Directory.GetFiles(Path.Combine(s.Profile(name),"Backups")).OrderBy(f=>f,StringComparer.Ordinal).Select(System.IO.File.ReadAllBytes).ToArray(); }
}

public class StoreTests {
  /// <summary>
  /// The single-byte contents tell the saved states apart in the assertions.
  /// </summary>
  static readonly byte[] One={1}, Two={2}, Three={3};

  [Fact] public void NewCharacterIsListedUnderItsTrimmedName() {
    Store s=Install.New(); s.New("  Avatar  "); s.New("Blackthorn");
    Assert.Equal(new[]{"Avatar","Blackthorn"},s.Names());
    // "Avatar " trims to the existing name, so it counts as a duplicate.
    Assert.Throws<IOException>(()=>s.New("Avatar "));
  }

  [Fact] public void BlankOrUnusableNamesAreRefusedWithAMessage() {
    Store s=Install.New();
    // "   " trims to empty and fails the name pattern, "../Evil" fails the pattern, and "CON" is a
    // device name.
    foreach(string bad in new[]{"   ","../Evil","CON"}) Assert.False(string.IsNullOrEmpty(Assert.Throws<IOException>(()=>s.New(bad)).Message));
    Assert.Empty(s.Names());
  }

  [Fact] public void ImportReplacesPlayerDatAndKeepsTheOldOne() {
    Store s=Install.New(); s.New("Avatar");
    // The first Import backs up only the new state, since no player.dat exists yet. The second
    // skips the old state because the newest backup already holds it, then backs up Two.
    s.Import("Avatar",Install.File(One)); s.Import("Avatar",Install.File(Two));
    Assert.Equal(Two,Install.Dat(s,"Avatar"));
    Assert.Equal(new[]{One,Two},Install.Backups(s,"Avatar"));
    Assert.Throws<IOException>(()=>s.Import("Nobody",Install.File(One)));
  }

  [Fact] public void RestoreMakesABackupThePlayerDat() {
    Store s=Install.New(); s.New("Avatar");
    s.Import("Avatar",Install.File(One)); s.Import("Avatar",Install.File(Two));
    // The oldest backup holds One. Keep skips the pre-write snapshot because the newest backup
    // equals Two, then adds One as a third backup.
    s.Restore("Avatar",Directory.GetFiles(Path.Combine(s.Profile("Avatar"),"Backups")).OrderBy(f=>f,StringComparer.Ordinal).First());
    Assert.Equal(One,Install.Dat(s,"Avatar"));
    Assert.Equal(new[]{One,Two,One},Install.Backups(s,"Avatar"));
  }

  [Fact] public void PlaySessionBringsTheClientsChangesBack() {
    Store s=Install.New(); s.New("Avatar"); s.Import("Avatar",Install.File(One));
    string played=Path.Combine(s.Client,"player.dat");
    // No session exists yet, so PreflightSnapshot passes. Its snapshot adds nothing, because the
    // newest backup already holds One.
    s.PreflightSnapshot("Avatar"); s.Prepare("Avatar");
    Assert.Equal(One,File.ReadAllBytes(played));
    // The test's own process stands in for the client. Backup and End do not check whether it is
    // running.
    s.Started("Avatar",Process.GetCurrentProcess());
    File.WriteAllBytes(played,Two); s.Backup("Avatar",false);
    Assert.Equal(Two,Install.Dat(s,"Avatar"));
    File.WriteAllBytes(played,Three); s.End("Avatar");
    Assert.Equal(Three,Install.Dat(s,"Avatar"));
    Assert.Equal(new[]{One,Two,Three},Install.Backups(s,"Avatar"));
    Assert.False(File.Exists(played));
    // End deleted session.json, so no session is recorded for Avatar any more.
    Assert.Throws<IOException>(()=>s.Backup("Avatar",false));
  }

  [Fact] public void RecoverFinishesASessionWhoseClientIsGone() {
    // Avatar has no player.dat, so Prepare writes nothing to the client folder; the folder is
    // created here for the write below.
    Store s=Install.New(); s.New("Avatar"); Directory.CreateDirectory(s.Client); s.Prepare("Avatar");
    // A sleeping python3 process serves as a client that is still running; its id and start time
    // go into session.json.
    using(Process client=Process.Start(new ProcessStartInfo("python3","-c \"import time; time.sleep(60)\""){UseShellExecute=false})) {
      s.Started("Avatar",client);
      File.WriteAllBytes(Path.Combine(s.Client,"player.dat"),Two);
      Assert.Throws<IOException>(()=>s.CheckNoClient());
      // A second Store reads the same session.json and refuses to recover while that process
      // lives. Prepare refuses too, through its own call to Recover.
      Assert.Throws<IOException>(()=>new Store(s.Root,m=>{}).Recover());
      Assert.Throws<IOException>(()=>s.Prepare("Avatar"));
      // WaitForExit makes sure HasExited is true before recovery is tried.
      client.Kill(); client.WaitForExit();
    }
    // Recovery brings Two into Avatar's player.dat and writes exactly one log line.
    var log=new List<string>(); new Store(s.Root,log.Add).Recover();
    Assert.Equal(Two,Install.Dat(s,"Avatar"));
    Assert.Single(log);
    s.CheckNoClient(); s.Recover();
    // The session is gone, so the second Recover does nothing and only the single backup from
    // recovery exists.
    Assert.Single(Install.Backups(s,"Avatar"));
  }

  [Fact] public void CharacterWithoutPlayerDatNeverStartsWithAnothers() {
    Store s=Install.New(); s.New("Avatar"); s.New("Blackthorn"); s.Import("Avatar",Install.File(One));
    s.Prepare("Avatar"); s.End("Avatar");
    // Simulates another character's data left behind in the client folder.
    File.WriteAllBytes(Path.Combine(s.Client,"player.dat"),One);
    s.Prepare("Blackthorn");
    // Blackthorn has no player.dat, so Prepare deletes the one in the client folder instead of
    // starting the client with it.
    Assert.False(File.Exists(Path.Combine(s.Client,"player.dat")));
  }
}
}
