/*
 * Keeps the install's state under one root: launcher.json, the Client folder, one folder per
 * character under Characters with its player.dat and Backups, the play session in session.json,
 * and for the backup server the personal token and the saved states still to send under Pending.
 * A play session puts one character's player.dat into the client folder and brings every change
 * back; every state a character's player.dat has held is kept in its Backups.
 */
namespace Midnight {
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

public class Store {
  public readonly string Root; public readonly Config Config; public readonly Action<string> Log;
  /// <summary>
  /// A missing launcher.json means the defaults of Config.
  /// </summary>
  public Store(string root,Action<string> log) { Root=Path.GetFullPath(root); Log=log; string file=Path.Combine(Root,"launcher.json"); Config=File.Exists(file)?Disk.Load<Config>(file):new Config(); Directory.CreateDirectory(Characters); }
  public string Client { get { return Path.GetFullPath(Path.Combine(Root,Config.ClientDirectory)); } }
  public string Characters { get { return Path.Combine(Root,"Characters"); } }
  public string Shard { get { return Config.ShardHost+":"+Config.ShardPort; } }
  string SessionFile { get { return Path.Combine(Root,"session.json"); } }
  string TokenFile { get { return Path.Combine(Root,"backup-token"); } }
  string Pending { get { return Path.Combine(Root,"Pending"); } }
  string Played { get { return Path.Combine(Client,"player.dat"); } }
  string Dat(string name) { return Path.Combine(Profile(name),"player.dat"); }

  public string[] Names() { return Directory.GetDirectories(Characters).Select(Path.GetFileName).OrderBy(n=>n,StringComparer.OrdinalIgnoreCase).ToArray(); }
  /// <summary>
  /// The name is trimmed; it must also be a folder name on every system, so device names such as
  /// CON are refused.
  /// </summary>
  public void New(string name) {
    name=(name??"").Trim();
    if(!Regex.IsMatch(name,"^[A-Za-z0-9][A-Za-z0-9 _-]{0,31}$") || Regex.IsMatch(name,"^(con|prn|aux|nul|com[1-9]|lpt[1-9])$",RegexOptions.IgnoreCase)) throw new IOException("Character names are 1 to 32 letters, digits, spaces, - or _, starting with a letter or digit.");
    if(Directory.Exists(Profile(name))) throw new IOException("A character named "+name+" already exists.");
    Directory.CreateDirectory(Path.Combine(Profile(name),"Backups"));
  }
  public string Profile(string name) { return Disk.Under(Characters,name); }
  public void Import(string name,string file) { if(!Directory.Exists(Profile(name))) throw new IOException("No character named "+name+"."); Keep(name,File.ReadAllBytes(file)); }
  public void Restore(string name,string file) { Import(name,file); }

  /// <summary>
  /// Makes data the character's player.dat. Backups keeps both the old and the new state, and the
  /// new one is queued for the backup server when one is set.
  /// </summary>
  void Keep(string name,byte[] data) {
    Snapshot(name);
    Disk.Atomic(Dat(name),data);
    Snapshot(name);
    if(Config.BackupUrl!="") Disk.Atomic(Path.Combine(Pending,name,Stamp()+".dat"),data);
  }
  /// <summary>
  /// Copies player.dat into Backups unless the newest backup already holds the same bytes.
  /// </summary>
  void Snapshot(string name) {
    if(!File.Exists(Dat(name))) return;
    string backups=Path.Combine(Profile(name),"Backups"); Directory.CreateDirectory(backups);
    string last=Directory.GetFiles(backups,"*.dat").OrderBy(f=>Path.GetFileName(f),StringComparer.Ordinal).LastOrDefault();
    if(last==null || Disk.HashFile(last)!=Disk.HashFile(Dat(name))) File.Copy(Dat(name),Path.Combine(backups,Stamp()+".dat"));
  }
  /// <summary>
  /// Stamps sort in time order, and each is later than the one before even within one clock tick.
  /// </summary>
  static string Stamp() { lock(clock) { last=Math.Max(DateTime.UtcNow.Ticks,last+1); return new DateTime(last).ToString("yyyyMMdd-HHmmss-fffffff"); } }
  static readonly object clock=new object(); static long last;

  public void PreflightSnapshot(string name) { CheckNoClient(); Snapshot(name); }
  /// <summary>
  /// Finishes any earlier session first. A character without player.dat starts the client with
  /// none. The session is recorded only once the client folder holds this character's data.
  /// </summary>
  public void Prepare(string name) {
    Recover();
    if(!Directory.Exists(Profile(name))) throw new IOException("No character named "+name+".");
    if(File.Exists(Dat(name))) Disk.Atomic(Played,File.ReadAllBytes(Dat(name))); else if(File.Exists(Played)) File.Delete(Played);
    Disk.Save(SessionFile,new[]{name});
  }
  /// <summary>
  /// The start time is kept with the process id, so a later process with the same id is not
  /// taken for the client.
  /// </summary>
  public void Started(string name,Process p) { Disk.Save(SessionFile,new[]{name,p.Id.ToString(),p.StartTime.Ticks.ToString()}); }
  /// <summary>
  /// Brings a changed player.dat from the client folder into the session's character. The final
  /// backup then removes it from the client folder, which holds no character between sessions.
  /// </summary>
  public void Backup(string name,bool final) {
    string[] s=Session(); if(s==null || s[0]!=name) throw new IOException("No play session is recorded for "+name+".");
    if(!File.Exists(Played)) return;
    byte[] data=File.ReadAllBytes(Played);
    if(!File.Exists(Dat(name)) || Disk.Hash(data)!=Disk.HashFile(Dat(name))) Keep(name,data);
    if(final) File.Delete(Played);
  }
  /// <summary>
  /// The session is closed only after the final save succeeds, so a failure leaves it for Recover.
  /// </summary>
  public void End(string name) { Backup(name,true); File.Delete(SessionFile); }
  public void Recover() { string[] s=Session(); if(s==null) return; CheckNoClient(); End(s[0]); Log("Recovered the unfinished session of "+s[0]+"."); }
  public void CheckNoClient() { string[] s=Session(); if(s!=null && Running(s)) throw new IOException("The game is still running for "+s[0]+". Close it first."); }
  string[] Session() { return File.Exists(SessionFile) ? Disk.Load<string[]>(SessionFile) : null; }
  static bool Running(string[] s) {
    if(s.Length<3) return false;
    try { using(Process p=Process.GetProcessById(int.Parse(s[1]))) return !p.HasExited && p.StartTime.Ticks.ToString()==s[2]; }
    catch(ArgumentException) { return false; } catch(InvalidOperationException) { return false; }
  }

  /// <summary>
  /// Asks the backup server for a personal token once; it is kept in backup-token under Root.
  /// </summary>
  public void Register() {
    if(Config.BackupUrl=="" || File.Exists(TokenFile)) return;
    string token=Encoding.UTF8.GetString(Net.Send(Url("register"),new byte[0],null,1024)).Trim();
    if(token=="") throw new IOException("The backup server gave no token.");
    SetToken(token); Log("This install is registered for server backup.");
  }
  /// <summary>
  /// Sends the pending states oldest first and deletes each one the server accepts. The first
  /// failure throws and leaves it and the rest for the next Sync.
  /// </summary>
  public void UploadPending() {
    if(Config.BackupUrl=="") return;
    Register();
    string token=File.ReadAllText(TokenFile).Trim(); int sent=0;
    foreach(string file in Disk.Files(Pending).Where(f=>f.EndsWith(".dat",StringComparison.Ordinal)).OrderBy(f=>Path.GetFileName(f),StringComparer.Ordinal)) {
      Net.Send(Url("upload?character="+Uri.EscapeDataString(Path.GetFileName(Path.GetDirectoryName(file)))+"&state="+Uri.EscapeDataString(Path.GetFileName(file))),File.ReadAllBytes(file),token,1024);
      File.Delete(file); sent++;
    }
    if(sent>0) Log("Sent "+sent+" saved state(s) to the backup server.");
  }
  public void SetToken(string token) { Disk.Atomic(TokenFile,Encoding.UTF8.GetBytes(token.Trim())); }
  string Url(string path) { return Config.BackupUrl.TrimEnd('/')+"/"+path; }
}
}
