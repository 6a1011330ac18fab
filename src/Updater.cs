/*
 * Brings the client folder in line with a downloaded release manifest before launch. Without a
 * manifest URL it only checks that CLIENT.EXE and ART.MUL exist. Run first rolls back any
 * half-finished install through Recover and then validates the manifest. If anything is wrong, it
 * downloads all files into a fresh Updates folder, backs up the current copies, writes a journal
 * and swaps the files in. While the journal exists, Recover restores those backups and deletes the
 * files the update added.
 */
namespace Midnight {
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Linq;

public class Updater {
  Store store;
  string Journal { get { return Path.Combine(store.Root, "update-transaction.json"); } }
  public Updater(Store s) { store = s; }

  public static void Validate(Manifest m, string client) {
    // Limits are 1 to 2048 entries, each at most 2 GiB (2147483648 bytes), and 8 GiB in total.
    if (m == null || m.files == null || m.files.Length == 0 || m.files.Length > 2048) throw new IOException("Invalid manifest.");
    var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    long expectedTotal = 0;
    foreach (var f in m.files) {
      // The result is discarded; the call only refuses an entry path that is rooted or leaves the
      // client folder.
      Disk.Under(client,f.path);
      // Paths are unique without regard to case, so "Art.mul" and "ART.MUL" clash. Any entry named
      // player.dat is refused, and the hash must be exactly 64 hex digits.
      if(!paths.Add(f.path) || Path.GetFileName(f.path).Equals("player.dat",StringComparison.OrdinalIgnoreCase) || f.size<0 || f.size>2147483648L || !Regex.IsMatch(f.sha256 ?? "","^[0-9a-fA-F]{64}$")) throw new IOException("Invalid or duplicate manifest entry.");
      // checked makes an overflowing total throw rather than wrap below the 8 GiB limit.
      checked { expectedTotal += f.size; }
    }
    // The required names are compared with the raw manifest paths, so both files must be listed at
    // the client root.
    if(expectedTotal>8589934592L || !paths.Contains("CLIENT.EXE") || !paths.Contains("ART.MUL")) throw new IOException("Manifest must include CLIENT.EXE and ART.MUL, within size limits.");
  }

  bool Good(Entry e) {
    string p = Disk.Under(store.Client,e.path);
    // The existence and size tests short-circuit before the full file is hashed.
    return File.Exists(p) && new FileInfo(p).Length==e.size && Disk.HashFile(p).Equals(e.sha256,StringComparison.OrdinalIgnoreCase);
  }

  public void Recover() {
    store.CheckNoClient();
    if(!File.Exists(Journal)) return;
    Transaction t = Disk.Load<Transaction>(Journal);
    string oldRoot = Disk.Under(store.Root,"Updates/"+t.Folder);
    foreach(var e in t.Files) {
      string installed = Disk.Under(store.Client,e.path);
      // Paths listed in Existing were backed up before the swap, so they are restored. All other
      // paths were new in this update, so they are deleted.
      if (t.Existing.Contains(e.path)) {
        string backup = Disk.Under(Path.Combine(oldRoot,"old"),e.path);
        using(var f=File.OpenRead(backup)) Disk.Atomic(installed,f);
      } else if (File.Exists(installed)) File.Delete(installed);
    }
    // The journal is removed only after every file is restored, so a failure part way leaves it
    // for the next attempt.
    File.Delete(Journal);
    store.Log("Rolled back an interrupted update; checking release again.");
  }

  public void Run() {
    Recover();
    store.CheckNoClient();
    if (string.IsNullOrWhiteSpace(store.Config.ManifestUrl)) {
      if(!File.Exists(Path.Combine(store.Client,"CLIENT.EXE")) || (!File.Exists(Path.Combine(store.Client,"ART.MUL")) && !File.Exists(Path.Combine(store.Client,"art.mul")))) throw new IOException("Client game data is missing. Set ManifestUrl or copy all your game data into "+store.Client+" (keep the supplied CLIENT.EXE).");
      store.Log("Local test mode: no release URL is configured, so release integrity cannot be verified.");
      return;
    }

    Manifest m = Disk.Json.Deserialize<Manifest>(Encoding.UTF8.GetString(Net.Fetch(store.Config.ManifestUrl,1048576)));
    Validate(m,store.Client);
    var expected = new HashSet<string>(m.files.Select(e=>Disk.Under(store.Client,e.path)),StringComparer.OrdinalIgnoreCase);
    var unknown = Disk.Files(store.Client).Where(f=>(Path.GetExtension(f).Equals(".exe",StringComparison.OrdinalIgnoreCase)||Path.GetExtension(f).Equals(".dll",StringComparison.OrdinalIgnoreCase)) && !expected.Contains(Path.GetFullPath(f))).ToArray();
    // This is all-or-nothing: one bad file or one stray executable causes every listed file to be
    // downloaded again, not only the mismatched ones.
    Entry[] changed = m.files.Any(e=>!Good(e)) || unknown.Length>0 ? m.files : new Entry[0];
    if (changed.Length > 0) store.Log("Updating game files before launch.");
    if (changed.Length>0) {
      string id = Guid.NewGuid().ToString("N");
      string oldRoot = Path.Combine(store.Root,"Updates",id);
      Directory.CreateDirectory(oldRoot);
      foreach(var e in changed) {
        store.Log("Downloading "+e.path);
        // Example: for a manifest at .../rel/manifest.json with no baseUrl, "data/My File.mul"
        // becomes .../rel/data/My%20File.mul. Each segment is escaped separately so that the
        // slashes survive.
        string url = new Uri(new Uri(new Uri(store.Config.ManifestUrl),m.baseUrl ?? "."),string.Join("/",e.path.Split('/').Select(Uri.EscapeDataString))).AbsoluteUri;
        Net.Download(url,Disk.Under(Path.Combine(oldRoot,"new"),e.path),e);
      }
      var existing = changed.Where(e=>File.Exists(Disk.Under(store.Client,e.path))).Select(e=>e.path).ToArray();
      foreach(var p in existing) {
        string backup = Disk.Under(Path.Combine(oldRoot,"old"),p);
        Directory.CreateDirectory(Path.GetDirectoryName(backup));
        File.Copy(Disk.Under(store.Client,p),backup);
      }
      // The journal is saved after downloads and backups but before the first installed file
      // changes, so an interrupted swap is always covered by Recover.
      Disk.Save(Journal,new Transaction{Folder=id,Files=changed,Existing=existing});
      try {
        foreach(var e in changed) {
          string installed = Disk.Under(store.Client,e.path);
          Directory.CreateDirectory(Path.GetDirectoryName(installed));
          string next = Disk.Under(Path.Combine(oldRoot,"new"),e.path);
          if (File.Exists(installed)) File.Replace(next,installed,null); else File.Move(next,installed);
        }
        // Every manifest entry is checked again, not only the swapped ones. Any mismatch goes to
        // the catch below, which rolls back and rethrows.
        foreach(var e in m.files) if(!Good(e)) throw new IOException("The game update could not be completed. Please try again.");
        File.Delete(Journal);
      } catch { Recover(); throw; }
    }
    foreach(var f in unknown) {
      // The UTC timestamp folder and the GUID prefix keep two stray files with the same name from
      // colliding.
      string target = Path.Combine(store.Root,"Quarantine",DateTime.UtcNow.ToString("yyyyMMddHHmmss"),Guid.NewGuid().ToString("N")+"-"+Path.GetFileName(f));
      Directory.CreateDirectory(Path.GetDirectoryName(target));
      File.Move(f,target);
      store.Log("Moved unlisted executable outside Client: "+Path.GetFileName(f));
    }
    store.Log("Client is up to date.");
  }
}
}
