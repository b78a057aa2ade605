/*
 * Writes a tree as nested HTML lists into a given XContainer. Each visited node opens a ul, and
 * each node's cells become one li of spans and icon elements. myHead is a cursor that moves into
 * each new element and back to its parent when that element is done, so opening and closing must
 * stay paired. Text styles and icons are collected in two dictionaries as CSS class names t0, t1…
 * and i0, i1…. After the base pass, Process puts a style element first holding the fixed list
 * rules, one rule per style and one per icon, each icon embedded as a base64 PNG.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Media.Imaging;
using System.Xml.Linq;
using JetBrains.Annotations;
using JetBrains.Application.Icons;
using JetBrains.Application.Progress;
using JetBrains.Application.UI.Controls.Utils;
using JetBrains.Application.UI.Extensions;
using JetBrains.Application.UI.TreeBrowser;
using JetBrains.Application.UI.TreeModels;
using JetBrains.UI.Icons;
using JetBrains.UI.RichText;
using JetBrains.Extension;
using JetBrains.Util;
using JetBrains.Util.Interop;

namespace JetBrains.Platform.UIInteractive.Ide.TreeBrowser.Exporting {
  public class TreeModelExportHtmlBuilder : TreeModelCellPresentersExportBase {
    [NotNull] readonly XContainer myDocument;
    [CanBeNull] XContainer myHead;

    /// <summary>
    /// Maps each distinct non-default text style to its class name; filled while cells are written
    /// and read back in Process.
    /// </summary>
    [NotNull] readonly IDictionary<TextStyle, string> myTextStyles = new Dictionary<TextStyle, string>();
    /// <summary>
    /// Maps each icon to its class name, so every use of the same icon shares one CSS rule.
    /// </summary>
    [NotNull] readonly IDictionary<IconId, string> myImages = new Dictionary<IconId, string>();
    [NotNull] readonly IThemedIconManager myThemedIconManager;

    public TreeModelExportHtmlBuilder([NotNull] XContainer document, [NotNull] ITreeViewCellPresentationsProvider cellPresentationsProvider, [NotNull] IThemedIconManager themedIconManager)
      : base(cellPresentationsProvider) {
      myDocument = document;
      myThemedIconManager = themedIconManager;
    }

    public override void Process(TreeModel treeModel, IList<TreeModelNode> treeModelNodes, IProgressIndicator progress, bool recursively) {
      // Clearing both maps restarts class numbering at t0 and i0 for each Process call; the
      // document itself is not cleared, so every call appends another html element.
      myTextStyles.Clear();
      myImages.Clear();

      var html = new XElement("html");
      var body = new XElement("body");
      html.Add(body);
      myDocument.Add(html);
      // Cells and lists are written under body; the style element is added to html later, outside
      // this cursor.
      myHead = body;

      // The style rules are built only after this pass, because the two dictionaries are filled
      // only as cells are written.
      base.Process(treeModel, treeModelNodes, progress, recursively);

      // <style>...</style>
      var styleBody = new XElement("style", new XAttribute("type", "text/css"), @"html,body,ul{color:#000;background-color:#fff;margin:0;padding:0}ul{list-style-type:none;}ul ul{padding-left:16px}");
      // AddFirst puts the style element before body, even though it is filled after the body was
      // built.
      html.AddFirst(styleBody);

      var styleBuilder = new StringBuilder();

      // TextStyle
      foreach (var textStyle in myTextStyles) {
        // One builder is reused for every rule, so it is emptied before each.
        styleBuilder.Length = 0;
        styleBuilder.Append('.').Append(textStyle.Value).Append("{");
        var style = textStyle.Key;
        AppendColorProperty(styleBuilder, "color", style.ForegroundColor, TextStyle.DefaultForegroundColor);
        AppendColorProperty(styleBuilder, "background-color", style.BackgroundColor, TextStyle.DefaultBackgroundColor);
        // Each font flag is tested on its own, so bold italic text gets both properties.
        if ((style.FontStyle & FontStyle.Bold) > 0) styleBuilder.Append("font-weight:bold;");
        if ((style.FontStyle & FontStyle.Italic) > 0) styleBuilder.Append("font-style:italic;");
        if ((style.FontStyle & FontStyle.Strikeout) > 0) styleBuilder.Append("text-decoration:line-through;");
        if ((style.FontStyle & FontStyle.Underline) > 0) styleBuilder.Append("text-decoration:underline;");
        styleBuilder.Append("}");
        styleBody.Add(styleBuilder.ToString());
      }

      // Icons
      using (var ms = new MemoryStream()) {
        foreach (var img in myImages) {
          var iconId = img.Key;
          styleBuilder.Length = 0;
          styleBuilder.Append('.').Append(img.Value).Append("{display:inline-block;vertical-align:text-bottom;margin-right:2px;");
          var imgSrc = myThemedIconManager.Icons[iconId].CurrentImageSource;
          // Every icon is rasterized at 96 dpi to 16 by 16 pixels, while background-size below
          // uses the source image's own size.
          var bitmap = imgSrc.Rasterize(DpiResolution.DeviceIndependent96Dpi, new System.Windows.Size(16, 16));
          // The single stream is emptied before each icon so one icon's PNG bytes are not appended
          // to the last.
          ms.EraseAndRewind();
          var encoder = new PngBitmapEncoder {Frames = {BitmapFrame.Create(bitmap)}};
          encoder.Save(ms);
          ms.Rewind();
          styleBuilder.AppendFormat("background:url('data:image/png;base64,{0}') no-repeat;", Convert.ToBase64String(ms.ToArray()));
          styleBuilder.AppendFormat("width:{0}px;", bitmap.Width);
          styleBuilder.AppendFormat("height:{0}px;", bitmap.Height);
          styleBuilder.AppendFormat("background-size: {0}px {1}px;", imgSrc.Width, imgSrc.Height);
          styleBuilder.Append("}");
          styleBody.Add(styleBuilder.ToString());
        }
      }

      myHead = myHead.Parent;
    }

    protected override void VisitTreeModelNode(int level, TreeModelNode treeModelNode, IProgressIndicator progress) {
      // A temporary node gets no ul, and base.VisitTreeModelNode is not called for it.
      if (TreeModelVisitor.CheckTreeNodeIsTemp(treeModelNode))
        return;

      // Whatever base.VisitTreeModelNode writes for this node lands inside this ul, which is left
      // again afterwards.
      var list = new XElement("ul");
      myHead.Add(list);
      myHead = list;

      base.VisitTreeModelNode(level, treeModelNode, progress);
      myHead = myHead.Parent;
    }

    /// <summary>
    /// Hook for subclasses, called with the node's li as head after all its cells are written.
    /// </summary>
    protected virtual void AppendToTreeModelNode(int level, [NotNull] XContainer head, [NotNull] TreeModelNode treeModelNode) {}

    protected override void ProcessCellPresentations(int level, TreeModelNode treeModelNode, IPresentableItem[] cells, IProgressIndicator progress) {
      // Checking for cancellation first means a cancelled export adds no empty li.
      progress.CheckForInterrupt();
      try {
        progress.Start(cells.Length);
        var li = new XElement("li");
        myHead.Add(li);
        myHead = li;
        for (int i = 0; i < cells.Length; i++) {
          // Icons placed before the text are written first, then the rich text, then icons placed
          // after it.
          cells[i].Images.Where(x => x.Placement == ImagePlacement.BeforeText).ForEach(AppendPresentableItemImage);
          AppendRichText(cells[i].RichText);
          cells[i].Images.Where(x => x.Placement == ImagePlacement.AfterText).ForEach(AppendPresentableItemImage);
          // The separator goes after every cell except the last.
          if (i != cells.Length - 1)
            myHead.Add(new XElement("span", ", "));
          progress.Advance(1);
        }
        AppendToTreeModelNode(level, myHead, treeModelNode);
        myHead = myHead.Parent;
      } finally {
        progress.Stop();
      }
    }

    protected void AppendRichText(RichText richText) {
      foreach (var run in richText.GetFormattedParts()) {
        // A hidden run is skipped; the visible runs after it are still written.
        if (run.Style == TextStyle.Hidden) continue;
        var span = new XElement("span");
        if (run.Style != TextStyle.Default) {
          // The name is built from the count before insertion: the first new style gets "t0", the
          // second "t1".
          var cssClass = myTextStyles.GetOrCreateValue(run.Style, () => "t" + myTextStyles.Count);
          span.Add(new XAttribute("class", cssClass));
        }
        span.Add(run.Text);
        myHead.Add(span);
      }
    }

    private void AppendPresentableItemImage(PresentableItemImage presentableItemImage) {
      // Same numbering for icons: the first distinct icon gets "i0", the next "i1".
      var cssClass = myImages.GetOrCreateValue(presentableItemImage.Icon, () => "i" + myImages.Count);
      // The empty string content makes the element be written with a closing tag rather than as a
      // self-closing i.
      var i = new XElement("i", new XAttribute("class", cssClass), "");
      if (!string.IsNullOrEmpty(presentableItemImage.ToolTipText))
        i.Add(new XAttribute("tooltip", presentableItemImage.ToolTipText));
      myHead.Add(i);
    }

    private static void AppendColorProperty(StringBuilder builder, string property, Color color, Color defaultColor) {
      // A default or empty color writes no property, so the text keeps the page colors.
      if (color == defaultColor || color == Color.Empty) return;
      builder.Append(property).Append(':');
      if (color == Color.Transparent) builder.Append("transparent");
      else builder.AppendFormat("#{0:x2}{1:x2}{2:x2}", color.R, color.G, color.B);
      builder.Append(';');
    }
  }
}
