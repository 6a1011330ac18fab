/*
 * The data kept as JSON through Disk.Json: the install's settings in launcher.json, the F-key
 * commands inside them, the release manifest the Updater downloads, and the Updater's journal of an
 * update in progress. Every member has a working default, so a missing file or key still loads.
 */
namespace Midnight {
public class Config {
  /// <summary>
  /// ClientDirectory is relative to the install root unless it is rooted. An empty ManifestUrl
  /// means local test mode, and an empty BackupUrl keeps backups on this machine.
  /// </summary>
  public string ClientDirectory="Client", ManifestUrl="", BackupUrl="", ShardHost="127.0.0.1";
  public int ShardPort=2593, ShardIndex=0, GameHeightTrim=0, CharacterDelayMs=10;
  public bool AutoSelectShard=true, Sound=true, Music=true, Artwork=true, FrameOverlay=true, OpenChatFirst=false;
  public Hotkey[] Hotkeys=new Hotkey[0];
}

/// <summary>
/// Key is "F1" to "F12" and Command a chat command starting with #; CommandKeys checks both.
/// </summary>
public class Hotkey { public string Key, Command; }

/// <summary>
/// The release manifest. Paths use "/" and are relative to the client folder; baseUrl, when set,
/// is resolved against the manifest's own URL.
/// </summary>
public class Manifest { public Entry[] files; public string baseUrl; }
public class Entry { public string path; public long size; public string sha256; }

/// <summary>
/// Folder names Updates/Folder, Files are the entries being swapped in and Existing the paths that
/// had a copy to back up before the swap.
/// </summary>
public class Transaction { public string Folder; public Entry[] Files; public string[] Existing; }
}
