/*
 * Shows an already exported data file in an embedded browser preview and lets the user copy its
 * text to the clipboard or copy the file to a chosen path. The constructor loads the preview from
 * the data file's path. The Save button stays disabled until the text box holds a non-empty name
 * with no invalid path characters. Browse opens a save dialog filtered by the export format. Save
 * copies the file and closes the dialog with OK; if the copy throws, an error is shown and the
 * dialog stays open.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.Application.UI.Components;
using JetBrains.Application.UI.Help;
using JetBrains.Application.UI.TreeBrowser;
using JetBrains.UI.Components;
using JetBrains.UI.Controls.Browser;
using JetBrains.Util;

namespace JetBrains.Platform.UIInteractive.Ide.TreeBrowser
{
  internal class ExportTreeViewDialog : Form
  {
    private System.Windows.Forms.Label mySaveLabel;
    private System.Windows.Forms.Label myPreviewLabel;
    private System.Windows.Forms.TextBox myFileNameTextbox;
    private System.Windows.Forms.Button myBrowseButton;
    private System.Windows.Forms.WebBrowser myPreviewArea;
    private System.Windows.Forms.Button myCloseButton;
    private System.Windows.Forms.Button myCopyToClipboardButton;
    private System.Windows.Forms.Button mySaveToFileButton;

    [NotNull] private readonly ExportTreeViewFormat myExportFormat;
    [NotNull] private readonly FileSystemPath myDataFile;

    [NotNull] private readonly string myDefaultTitle;

    public ExportTreeViewDialog([NotNull] IUIApplication application, [NotNull] string title, 
      [NotNull] ExportTreeViewFormat exportFormat, [NotNull] FileSystemPath dataFile, [NotNull] HelpSystem helpSystem)
    {
      InitializeComponent();

      // The caption becomes "Export " plus the title, and the dialog is tied to the export-data
      // help topic.
      application.WindowBranding.SetIconCaptionAndHelp(this, "Export {0}".FormatEx(title), helpSystem, "Reference__Export_Data");

      myExportFormat = exportFormat;
      myDataFile = dataFile;
      myDefaultTitle = title;

      // The preview reads the file itself, so the data file must already be written before the
      // dialog is built.
      myPreviewArea.Navigate(dataFile.FullPath);
    }

    protected override void Dispose(bool disposing)
    {
      if (disposing)
        if (components != null)
          components.Dispose();

      base.Dispose(disposing);
    }

    private void myFileNameTextbox_TextChanged(object sender, EventArgs e)
    {
      var fileName = myFileNameTextbox.Text;

      // A name such as "a|b" contains an invalid path character and disables Save, as does an
      // empty box.
      mySaveToFileButton.Enabled = !string.IsNullOrEmpty(fileName) && fileName.IndexOfAny(FileSystemDefinition.InvalidPathChars) == -1;
    }

    private void mySaveToFileButton_Click(object sender, EventArgs e)
    {
      try
      {
        myDataFile.CopyFile(FileSystemPath.Parse(myFileNameTextbox.Text), true);

        // OK is set only after the copy succeeds; an exception skips this and leaves the result
        // unchanged.
        DialogResult = DialogResult.OK;
        Close();
      }
      catch (Exception ex)
      {
        JetBrains.Util.MessageBox.ShowError(string.Format("Error when trying to save results to file\n{0}", ex.Message));
      }
    }

    private void myCopyToClipboardButton_Click(object sender, EventArgs e)
    {
      Clipboard.SetText(myDataFile.ReadAllText());
    }

    private void myCloseButton_Click(object sender, EventArgs e)
    {
      Close();
    }

    private void myBrowseButton_Click(object sender, EventArgs e)
    {
      using (var dlg = new SaveFileDialog { Filter = myExportFormat.FileFilter })
      {
        // With an empty text box the save dialog is seeded with the title, so a first Browse
        // suggests that name.
        dlg.FileName = string.IsNullOrEmpty(myFileNameTextbox.Text) ? myDefaultTitle : myFileNameTextbox.Text;
        if (dlg.ShowDialog(this) == DialogResult.OK)
        {
          myFileNameTextbox.Text = dlg.FileName;
          // Focus moves to Save so the chosen name can be confirmed at once.
          mySaveToFileButton.Focus();
        }
      }
    }

    private void InitializeComponent()
    {
      mySaveLabel = new System.Windows.Forms.Label();
      myFileNameTextbox = new System.Windows.Forms.TextBox();
      myBrowseButton = new System.Windows.Forms.Button();
      myPreviewLabel = new System.Windows.Forms.Label();
      myPreviewArea = new NonSecureWebBrowser();
      myCloseButton = new System.Windows.Forms.Button();
      myCopyToClipboardButton = new System.Windows.Forms.Button();
      mySaveToFileButton = new System.Windows.Forms.Button();
      SuspendLayout();
      // 
      // mySaveLabel
      // 
      mySaveLabel.Anchor = (System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right;
      mySaveLabel.Location = new System.Drawing.Point(8, 11);
      mySaveLabel.Name = "mySaveLabel";
      mySaveLabel.Size = new System.Drawing.Size(342, 14);
      mySaveLabel.TabIndex = 0;
      mySaveLabel.Text = "&Save exported file as:";
      // 
      // myFileNameTextbox
      // 
      myFileNameTextbox.Anchor = (System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right;
      myFileNameTextbox.Location = new System.Drawing.Point(8, 26);
      myFileNameTextbox.Name = "myFileNameTextbox";
      myFileNameTextbox.Size = new System.Drawing.Size(346, 20);
      myFileNameTextbox.TabIndex = 1;
      myFileNameTextbox.TextChanged += new System.EventHandler(myFileNameTextbox_TextChanged);
      // 
      // myBrowseButton
      // 
      myBrowseButton.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
      myBrowseButton.Location = new System.Drawing.Point(360, 26);
      myBrowseButton.Name = "myBrowseButton";
      myBrowseButton.Size = new System.Drawing.Size(68, 20);
      myBrowseButton.TabIndex = 2;
      myBrowseButton.Text = "B&rowse...";
      myBrowseButton.Click += new System.EventHandler(myBrowseButton_Click);
      // 
      // myPreviewLabel
      // 
      myPreviewLabel.Anchor = (System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right;
      myPreviewLabel.Location = new System.Drawing.Point(8, 51);
      myPreviewLabel.Name = "myPreviewLabel";
      myPreviewLabel.Size = new System.Drawing.Size(420, 14);
      myPreviewLabel.TabIndex = 3;
      myPreviewLabel.Text = "Preview:";
      myPreviewLabel.TextAlign = System.Drawing.ContentAlignment.BottomLeft;
      // 
      // myPreviewArea
      // 
      myPreviewArea.Anchor = (((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right);
      myPreviewArea.BackColor = System.Drawing.SystemColors.Window;
      myPreviewArea.Location = new System.Drawing.Point(8, 68);
      myPreviewArea.Name = "myPreviewArea";
      myPreviewArea.ScrollBarsEnabled = true;
      myPreviewArea.Size = new System.Drawing.Size(420, 254);
      myPreviewArea.TabIndex = 3;
      myPreviewArea.IsWebBrowserContextMenuEnabled = true;
      // 
      // myCloseButton
      // 
      myCloseButton.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right);
      myCloseButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
      myCloseButton.Location = new System.Drawing.Point(360, 328);
      myCloseButton.Name = "myCloseButton";
      myCloseButton.Size = new System.Drawing.Size(68, 23);
      myCloseButton.TabIndex = 6;
      myCloseButton.Text = "Close";
      myCloseButton.Click += new System.EventHandler(myCloseButton_Click);
      // 
      // myCopyToClipboardButton
      // 
      myCopyToClipboardButton.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left);
      myCopyToClipboardButton.Location = new System.Drawing.Point(8, 328);
      myCopyToClipboardButton.Name = "myCopyToClipboardButton";
      myCopyToClipboardButton.Size = new System.Drawing.Size(104, 23);
      myCopyToClipboardButton.TabIndex = 5;
      myCopyToClipboardButton.Text = "&Copy to Clipboard";
      myCopyToClipboardButton.Click += new System.EventHandler(myCopyToClipboardButton_Click);
      // 
      // mySaveToFileButton
      // 
      mySaveToFileButton.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right);
      mySaveToFileButton.Location = new System.Drawing.Point(282, 328);
      mySaveToFileButton.Name = "mySaveToFileButton";
      mySaveToFileButton.Size = new System.Drawing.Size(72, 23);
      mySaveToFileButton.TabIndex = 4;
      mySaveToFileButton.Text = "Save";
      mySaveToFileButton.Enabled = false;
      mySaveToFileButton.Click += new System.EventHandler(mySaveToFileButton_Click);
      // 
      // ExportTreeViewDialog
      // 
      AcceptButton = mySaveToFileButton;
      AutoScaleBaseSize = new System.Drawing.Size(5, 13);
      CancelButton = myCloseButton;
      ShowInTaskbar = false;
      ClientSize = new System.Drawing.Size(436, 358);
      MinimumSize = new System.Drawing.Size(436, 358);
      Controls.Add(mySaveToFileButton);
      Controls.Add(myCopyToClipboardButton);
      Controls.Add(myCloseButton);
      Controls.Add(myPreviewArea);
      Controls.Add(myFileNameTextbox);
      Controls.Add(myPreviewLabel);
      Controls.Add(myBrowseButton);
      Controls.Add(mySaveLabel);
      Name = "ExportTreeViewDialog";
      StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
      Text = "Export Data";
      ResumeLayout(false);
      PerformLayout();
    }

    private readonly Container components;

  }
}
