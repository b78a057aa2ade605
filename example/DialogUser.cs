using System;
using System.Linq;
using System.Windows.Forms;

namespace Example
{
  /// <summary>Works the export dialog as a user would, once it is open.</summary>
  public static class DialogUser
  {
    /// <summary>
    /// When the next dialog opens: prints its caption, copies the exported text to the clipboard
    /// and prints it, then saves it to the given path (or closes the dialog when there is none).
    /// </summary>
    public static void WorkNextDialog(string savePath)
    {
      EventHandler onIdle = null;
      onIdle = (sender, args) =>
      {
        var dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.Name == "ExportTreeViewDialog" && form.Visible);
        if (dialog == null)
          return;
        Application.Idle -= onIdle;
        Console.WriteLine("Dialog: {0}", dialog.Text);
        Click(dialog, "myCopyToClipboardButton");
        Console.WriteLine(Clipboard.GetText());
        if (savePath == null)
        {
          Click(dialog, "myCloseButton");
          return;
        }
        dialog.Controls["myFileNameTextbox"].Text = savePath;
        Click(dialog, "mySaveToFileButton");
        if (!dialog.Visible)
        {
          Console.WriteLine("Saved to {0}", savePath);
          return;
        }
        Console.WriteLine("Not saved to {0}", savePath);
        Click(dialog, "myCloseButton");
      };
      Application.Idle += onIdle;
    }

    private static void Click(Form dialog, string buttonName) => ((Button) dialog.Controls[buttonName]).PerformClick();
  }
}
