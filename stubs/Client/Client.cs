/*
 * Stand-in for the game client CLIENT.EXE, which cannot be had here. It is not the game: it shows a
 * window with a menu, loads player.dat from its working folder (none means a new character), lets
 * the player record play in it and save, and exits when the window closes. It connects to no game
 * server.
 *
 * "StandInClient.exe install FOLDER LAUNCHER.JSON" writes this program into FOLDER as CLIENT.EXE,
 * padded with the fixed bytes, marker text, pinned shard index and shard table entry that
 * ClientContract.Validate reads for that launcher.json, and puts ART.MUL and the music adapter
 * LanvifenMidi.dll beside it. Mono runs the padded file as it runs this one.
 */
namespace Midnight {
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

public static class StandInClient {
  [STAThread] static void Main(string[] args) {
    if(args.Length==3 && args[0]=="install") {
      var c=new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(File.ReadAllText(args[2]));
      Install(args[1],Convert.ToInt32(c["ShardIndex"]),(string)c["ShardHost"],Convert.ToInt32(c["ShardPort"]));
      return;
    }
    Application.EnableVisualStyles(); Application.Run(new Game());
  }
  /// <summary>
  /// Only the entry of shardIndex is filled in the 24-byte shard table at 0x32200.
  /// </summary>
  public static void Install(string folder,int shardIndex,string host,int port) {
    byte[] self=File.ReadAllBytes(typeof(StandInClient).Assembly.Location), f=new byte[205664];
    if(self.Length>0x150A7) throw new IOException("The stand-in client has outgrown the bytes before the client's fixed layout.");
    Array.Copy(self,f,self.Length);
    Put(f,0x150A7,0x66,0x83,0x3D,0xD5,0x6E,0x81,0,0); Put(f,0x23636,0xA1,0x04,0x70,0x81,0); Put(f,0x23692,0xA1,0x08,0x70,0x81,0);
    f[137236]=0xB8; Int(f,0x21815,shardIndex); f[205660]=0x2E; f[205661]=0x5C;
    Encoding.ASCII.GetBytes("LANVIFEN_NATIVE_MIDI_V4").CopyTo(f,0x30000);
    string[] parts=host.Split('.'); int x=0x32200+shardIndex*24;
    for(int i=0;i<4;i++) Int(f,x+4+4*i,int.Parse(parts[i])); Int(f,x+20,port);
    Directory.CreateDirectory(folder);
    File.WriteAllBytes(Path.Combine(folder,"CLIENT.EXE"),f);
    File.WriteAllText(Path.Combine(folder,"ART.MUL"),"Stand-in art for the stand-in client.");
    File.WriteAllText(Path.Combine(folder,"LanvifenMidi.dll"),"Stand-in music adapter for the stand-in client.");
  }
  static void Put(byte[] f,int at,params int[] bytes) { for(int i=0;i<bytes.Length;i++) f[at+i]=(byte)bytes[i]; }
  static void Int(byte[] f,int at,int value) { BitConverter.GetBytes(value).CopyTo(f,at); }
}

/// <summary>
/// The client window. player.dat holds one line per recorded play.
/// </summary>
class Game : Form {
  List<string> lines=new List<string>(); Label state=new Label{Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleCenter};
  public Game() {
    Text="Stand-in game client"; Size=new Size(648,526); StartPosition=FormStartPosition.CenterScreen;
    if(File.Exists("player.dat")) lines.AddRange(File.ReadAllLines("player.dat"));
    Menu=new MainMenu(new[]{new MenuItem("Game",new[]{new MenuItem("Play and save",(s,e)=>Play()),new MenuItem("Exit",(s,e)=>Close())})});
    Button play=new Button{Text="Play and save",Dock=DockStyle.Bottom,Height=48}; play.Click+=(s,e)=>Play();
    Controls.Add(state); Controls.Add(play); Status(lines.Count==0?"A new character: no player.dat in "+Environment.CurrentDirectory:null);
  }
  void Play() { lines.Add("Played at "+DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")); File.WriteAllLines("player.dat",lines); Status(null); }
  void Status(string note) { state.Text=(note??"player.dat: "+lines.Count+" recorded play(s)")+(lines.Count>0?"\n"+lines[lines.Count-1]:""); }
}
}
