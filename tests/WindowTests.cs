/*
 * The launcher's hotkey rules, credits window and font.
 */
namespace Midnight {
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class WindowTests {
  /// <summary>
  /// Rejected sets: F13, a command without '#', a non-ASCII command, and two keys that differ only
  /// by case.
  /// </summary>
  [Fact] public void CommandKeysRefusesBadHotkeysBeforeHooking() {
    // Validation throws a plain Exception; reaching the hook would throw DllNotFoundException here.
    foreach(Hotkey[] bad in new[]{new[]{new Hotkey{Key="F13",Command="#bank"}},new[]{new Hotkey{Key="F1",Command="bank"}},new[]{new Hotkey{Key="F1",Command="#b\u00e4nk"}},new[]{new Hotkey{Key="F1",Command="#a"},new Hotkey{Key="f1",Command="#b"}}})
      Assert.Throws<System.Exception>(()=>new CommandKeys(1,new Config{Hotkeys=bad},c=>{}));
  }

  [Fact] public void CreditsWindowReadsCreditsTxt() {
    string root=Install.Folder();
    // The text begins with a blank line, and the test expects "UO Test" and "Build 7" as labels,
    // with the remaining lines in the rich text box.
    File.WriteAllText(Path.Combine(root,"CREDITS.TXT"),"\r\nUO Test\r\n\r\nBuild 7\r\nLead:\r\nIolo\r\n");
    using(var w=new CreditsWindow(root,Install.Folder())) {
      // Only controls exactly two levels below the window are gathered.
      var all=w.Controls.Cast<Control>().SelectMany(c=>c.Controls.Cast<Control>()).ToList();
      Assert.Contains(all,c=>c is Label && c.Text=="UO Test");
      Assert.Contains(all,c=>c is Label && c.Text=="Build 7");
      Assert.Contains("Lead:\nIolo",all.OfType<RichTextBox>().Single().Text.Replace("\r",""));
    }
  }

  [Fact] public void UiFontFromAssetsCanBeMeasured() {
    string assets=Install.Folder();
    // This needs the DejaVu font at that system path on the test machine.
    File.Copy("/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf",Path.Combine(assets,"DejaVuSans.ttf"));
    DesktopIntegration.InstallFont(assets);
    // UiFont(12) must yield a font that a label can measure to a nonzero height after InstallFont
    // has read the assets folder.
    using(var label=new Label{Font=DesktopIntegration.UiFont(12)}) Assert.True(label.PreferredHeight>0);
  }
}
}
