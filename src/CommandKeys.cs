/*
 * Lets F1 to F12 type preset chat commands into one game process. A global low-level keyboard hook
 * catches a mapped F-key pressed without modifiers while that process is in front. It swallows the
 * key and hands the command to the send action. Type replays a command as synthetic key presses,
 * translating each character through the current keyboard layout. Dispose removes the hook.
 */
namespace Midnight {
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading;
using WinForm = System.Windows.Forms;

public sealed class CommandKeys : IDisposable {
  /// <summary>
  /// These structs mirror the Win32 INPUT layout. The explicit union gives the struct the size
  /// SendInput checks against.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)] struct Keyboard { public ushort vk; public ushort scan; public uint flags; public uint time; public UIntPtr extra; }
  [StructLayout(LayoutKind.Sequential)] struct Mouse { public int x,y; public uint data,flags,time; public UIntPtr extra; }
  [StructLayout(LayoutKind.Explicit)] struct Union { [FieldOffset(0)] public Keyboard key; [FieldOffset(0)] public Mouse mouse; }
  [StructLayout(LayoutKind.Sequential)] struct Input { public uint type; public Union data; }
  delegate IntPtr Hook(int code,IntPtr w,IntPtr l);
  /// <summary>
  /// callback keeps the hook delegate alive for the object's lifetime, so the garbage collector
  /// can't free it while Windows still calls it.
  /// </summary>
  Hook callback; IntPtr handle; int pid; Config config; Action<string> send;
  /// <summary>
  /// pressed holds F-keys whose key-down was swallowed. Auto-repeat therefore sends the command
  /// only once, and the matching key-up is swallowed as well.
  /// </summary>
  HashSet<int> pressed = new HashSet<int>(); Dictionary<int,string> map=new Dictionary<int,string>();

  [DllImport("user32.dll",SetLastError=true)] static extern IntPtr SetWindowsHookEx(int id,Hook cb,IntPtr mod,uint tid);
  [DllImport("user32.dll")] static extern bool UnhookWindowsHookEx(IntPtr h);
  [DllImport("user32.dll")] static extern IntPtr CallNextHookEx(IntPtr h,int n,IntPtr w,IntPtr l);
  [DllImport("kernel32.dll",CharSet=CharSet.Unicode)] static extern IntPtr GetModuleHandle(string name);
  [DllImport("user32.dll")] static extern short GetAsyncKeyState(int key);
  [DllImport("user32.dll",CharSet=CharSet.Unicode)] static extern short VkKeyScan(char ch);
  [DllImport("user32.dll",SetLastError=true)] static extern uint SendInput(uint count,Input[] input,int size);

  public CommandKeys(int id,Config c,Action<string> action) {
    pid=id; config=c; send=action;
    foreach (var item in c.Hotkeys ?? new Hotkey[0]) {
      WinForm.Keys keyValue;
      // Validation throws on the first bad entry, before any hook is installed.
      if (!Enum.TryParse(item.Key,true,out keyValue) || keyValue<WinForm.Keys.F1 || keyValue>WinForm.Keys.F12) throw new Exception("Hotkeys must be F1 through F12.");
      if (string.IsNullOrEmpty(item.Command) || !item.Command.StartsWith("#") || item.Command.Length>160) throw new Exception("Hotkey commands must start with # and be at most 160 characters.");
      foreach (char printable in item.Command) if (printable<32 || printable>126) throw new Exception("Use printable ASCII in hotkey commands.");
      if (map.ContainsKey((int)keyValue)) throw new Exception("Duplicate hotkey: "+item.Key);
      map[(int)keyValue]=item.Command;
    }
    // Hook type 13 is the low-level keyboard hook, and thread ID 0 makes it cover all threads.
    callback=Receive; handle=SetWindowsHookEx(13,callback,GetModuleHandle(null),0); if(handle==IntPtr.Zero) throw new Win32Exception();
  }
  IntPtr Receive(int n,IntPtr w,IntPtr l) {
    if(n>=0) {
      // Reads vkCode at offset 0 and flags at offset 8 of the hook's key record. Both normal and
      // system key messages are treated as presses and releases.
      int key=Marshal.ReadInt32(l), flags=Marshal.ReadInt32(l,8), msg=w.ToInt32();
      bool down=msg==0x0100 || msg==0x0104, up=msg==0x0101 || msg==0x0105;
      // Bit 0x10 marks injected input, so the keys that Type sends pass straight through.
      if((flags&0x10)==0) {
        if(up && pressed.Remove(key)) return new IntPtr(1);
        // Ctrl, Alt, Shift and both Windows keys must be up. GetAsyncKeyState sets its sign bit
        // while a key is held, so a value of 0 or more means released.
        if(down && map.ContainsKey(key) && Windows.Owns(pid) && GetAsyncKeyState(0x11)>=0 && GetAsyncKeyState(0x12)>=0 && GetAsyncKeyState(0x10)>=0 && GetAsyncKeyState(0x5B)>=0 && GetAsyncKeyState(0x5C)>=0) { if(pressed.Add(key)) send(map[key]); return new IntPtr(1); }
      }
    }
    return CallNextHookEx(handle,n,w,l);
  }
  static void Key(int key,bool up) {
    Input input=new Input{type=1,data=new Union{key=new Keyboard{vk=(ushort)key,flags=(uint)(up?2:0)}}};
    if(SendInput(1,new[]{input},Marshal.SizeOf(typeof(Input)))!=1) throw new Exception("Windows blocked command input. Run client and launcher at the same privilege level.");
  }
  public void Type(string command) {
    if(!Windows.Owns(pid)) return;
    // Enter is pressed first to open the chat line, followed by a short pause.
    if(config.OpenChatFirst){Key(0x0D,false);Key(0x0D,true);Thread.Sleep(15);}
    foreach(char ch in command) {
      if(!Windows.Owns(pid)) return;
      short code=VkKeyScan(ch); if(code==-1) throw new Exception("Keyboard layout cannot type command.");
      // The high byte of VkKeyScan holds the modifiers: 1 Shift, 2 Ctrl, 4 Alt. For '#' on a US
      // layout it returns 0x0133, so Shift is held around key 0x33.
      int modifiers=(code>>8)&7; List<int> held=new List<int>();
      try {
        if((modifiers&1)!=0){Key(0x10,false);held.Add(0x10);}if((modifiers&2)!=0){Key(0x11,false);held.Add(0x11);}if((modifiers&4)!=0){Key(0x12,false);held.Add(0x12);}
        Key(code&255,false);Key(code&255,true);
      } finally { held.Reverse(); foreach(int key in held) Key(key,true); }
      // The configured delay is clamped to the range 0 to 30 ms.
      Thread.Sleep(Math.Max(0,Math.Min(30,config.CharacterDelayMs)));
    }
    // The closing Enter is sent only if the game is still the foreground window.
    if(Windows.Owns(pid)) {Key(0x0D,false);Key(0x0D,true);}
  }
  public void Dispose() { if(handle!=IntPtr.Zero) {UnhookWindowsHookEx(handle);handle=IntPtr.Zero;} }
}
}
