/*
 * HTTPS transfers for the Updater and the server backup. Every address must be an absolute https
 * URL, and every body is read with a byte limit, so a wrong or hostile server cannot fill the disk
 * or memory. Download also checks the file's SHA-256 against its manifest entry.
 */
namespace Midnight {
using System;
using System.IO;
using System.Net;

public static class Net {
  public static void RequireHttps(string url) { Uri u; if(!Uri.TryCreate(url,UriKind.Absolute,out u) || u.Scheme!=Uri.UriSchemeHttps) throw new IOException("Server addresses must start with https:// - "+url); }
  public static byte[] Fetch(string url,long maxBytes) { return Send(url,null,null,maxBytes); }
  /// <summary>
  /// A GET when body is null, else a POST of body. A token is sent as a Bearer authorization.
  /// </summary>
  public static byte[] Send(string url,byte[] body,string token,long maxBytes) {
    var m=new MemoryStream();
    using(Stream s=Open(url,body,token)) Copy(s,m,maxBytes);
    return m.ToArray();
  }
  /// <summary>
  /// A file larger than e.size or with another hash is deleted and throws IOException.
  /// </summary>
  public static void Download(string url,string path,Entry e) {
    Directory.CreateDirectory(Path.GetDirectoryName(path));
    try {
      using(Stream s=Open(url,null,null)) using(var f=File.Create(path)) Copy(s,f,e.size);
      if(!Disk.HashFile(path).Equals(e.sha256,StringComparison.OrdinalIgnoreCase)) throw new IOException("Downloaded file does not match the release: "+e.path);
    } catch { File.Delete(path); throw; }
  }
  static Stream Open(string url,byte[] body,string token) {
    RequireHttps(url);
    var r=(HttpWebRequest)WebRequest.Create(url); r.Timeout=30000;
    if(token!=null) r.Headers[HttpRequestHeader.Authorization]="Bearer "+token;
    if(body!=null) { r.Method="POST"; r.ContentType="application/octet-stream"; r.ContentLength=body.Length; using(Stream s=r.GetRequestStream()) s.Write(body,0,body.Length); }
    return r.GetResponse().GetResponseStream();
  }
  static void Copy(Stream from,Stream to,long maxBytes) {
    var b=new byte[65536]; long total=0; int n;
    while((n=from.Read(b,0,b.Length))>0) { if((total+=n)>maxBytes) throw new IOException("The server sent more data than expected."); to.Write(b,0,n); }
  }
}
}
