/*
 * File helpers shared by the launcher: JSON through one JavaScriptSerializer, hex SHA-256 of bytes
 * and files, atomic writes that go through a temporary file so a crash leaves the old or the new
 * file and never half of one, and Under, which turns a relative path into a full path that must stay
 * inside its root.
 */
namespace Midnight {
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

public static class Disk {
  public static readonly JavaScriptSerializer Json=new JavaScriptSerializer();
  public static string Hash(byte[] data) { using(var sha=SHA256.Create()) return Hex(sha.ComputeHash(data)); }
  public static string HashFile(string path) { using(var sha=SHA256.Create()) using(var f=File.OpenRead(path)) return Hex(sha.ComputeHash(f)); }
  static string Hex(byte[] b) { return BitConverter.ToString(b).Replace("-","").ToLowerInvariant(); }
  public static void Save(string path,object o) { Atomic(path,Encoding.UTF8.GetBytes(Json.Serialize(o))); }
  public static T Load<T>(string path) { return Json.Deserialize<T>(File.ReadAllText(path,Encoding.UTF8)); }
  public static void Atomic(string path,byte[] data) { Atomic(path,new MemoryStream(data)); }
  /// <summary>
  /// The bytes are copied from data and flushed to disk in path.tmp before it replaces path in one
  /// step, so a file of any size passes without being held in memory.
  /// </summary>
  public static void Atomic(string path,Stream data) {
    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
    string temp=path+".tmp";
    using(var f=new FileStream(temp,FileMode.Create,FileAccess.Write,FileShare.None)) { data.CopyTo(f); f.Flush(true); }
    if(File.Exists(path)) File.Replace(temp,path,null); else File.Move(temp,path);
  }
  /// <summary>
  /// relative may use "/" or the system separator. A rooted path, or one whose ".." steps lead out
  /// of root, throws IOException. For root C:\Game, "data/a.mul" gives C:\Game\data\a.mul.
  /// </summary>
  public static string Under(string root,string relative) {
    string top=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;
    if(string.IsNullOrEmpty(relative) || Path.IsPathRooted(relative)) throw new IOException("Path must be relative to its folder: "+relative);
    string full=Path.GetFullPath(Path.Combine(top,relative.Replace('/',Path.DirectorySeparatorChar)));
    if(!full.StartsWith(top,StringComparison.Ordinal)) throw new IOException("Path leaves its folder: "+relative);
    return full;
  }
  /// <summary>
  /// Every file below dir, with full paths; none when dir does not exist yet.
  /// </summary>
  public static string[] Files(string dir) { return Directory.Exists(dir) ? Directory.GetFiles(Path.GetFullPath(dir),"*",SearchOption.AllDirectories) : new string[0]; }
}
}
