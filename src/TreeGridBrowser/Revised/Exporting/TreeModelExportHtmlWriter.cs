/*
 * Builds an HTML page in memory from tree nodes and writes it to the stream only when Close runs.
 * BeginWriteNode starts a div that is indented by the node's level, the Write* calls add content
 * to it, and EndWriteNode appends it to a root div, so every Write* call must come between Begin
 * and End. Text styles and icons get short CSS class names the first time they are used, and these
 * are kept in two dictionaries. Close turns each entry into a CSS rule, with icons embedded as
 * base64 PNG data, and then serializes the html, style and body elements as UTF-8 XML.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml;
using System.Xml.Linq;
using JetBrains.Application.Icons;
using JetBrains.Application.UI.Extensions;
using JetBrains.Application.UI.TreeModels;
using JetBrains.Diagnostics;
using JetBrains.Extension;
using JetBrains.UI.Icons;
using JetBrains.UI.RichText;
using JetBrains.Util;
using JetBrains.Util.Interop;

namespace JetBrains.Platform.UIInteractive.Ide.TreeGridBrowser.Revised.Exporting
{
  public class TreeModelExportHtmlWriter : ITreeModelExportWriter
  {
    private readonly Stream myStream;
    private readonly XElement myRoot = new XElement("div");
    /// <summary>
    /// Maps each distinct non-default TextStyle to its class name ("t0", "t1", ...); Close reads it
    /// to emit one rule per style.
    /// </summary>
    private readonly IDictionary<TextStyle,string> myTextStyles = new Dictionary<TextStyle,string>();
    /// <summary>
    /// Maps each icon used to its class name ("i0", "i1", ...), so an icon that repeats is encoded
    /// only once in Close.
    /// </summary>
    private readonly IDictionary<IconId, string> myImages = new Dictionary<IconId,string>();
    private readonly IThemedIconManager myThemedIconManager;

    public TreeModelExportHtmlWriter(Stream stream, IThemedIconManager iconManager)
    {
      myStream = stream;
      myThemedIconManager = iconManager;
    }

    /// <summary>
    /// The node being built; it is null outside a Begin/End pair, so Write* calls made there would
    /// fail.
    /// </summary>
    private XElement myCurrentLine;
    public void BeginWriteNode(int level)
    {
      // The indent is 20px per level, so level 3 gives "margin-left: 60px".
      myCurrentLine = new XElement("div", new XAttribute("style", "margin-left: " + level * 20 + "px"));
    }

    public void EndWriteNode()
    {
      myRoot.Add(myCurrentLine);
      myCurrentLine = null;
    }

    public void WriteImage(string identity, IconId id)
    {
      myCurrentLine.Add(CreateImage(id));
    }

    public void WriteText(string identity, RichText text)
    {
      myCurrentLine.Add(CreateRichText(text));
    }

    public void WriteLinebreak()
    {
      myCurrentLine.Add(CreateLinebreak());
    }

    public void WriteWhitespace()
    {
      myCurrentLine.Add(" ");
    }

    public void Close()
    {
      // The empty string content makes the element serialize with an explicit closing tag instead
      // of self-closing.
      var styles = new XElement("style", new XAttribute("type", "text/css"), "");
      var sb = new StringBuilder();

      foreach (var kvp in myTextStyles)
      {
        // The builder is reused for each rule, so it is cleared before each one.
        sb.Length = 0;
        sb.Append('.').Append(kvp.Value).Append("{");
        var textStyle = kvp.Key;
        AppendColor(sb, "color", textStyle.ForegroundColor, TextStyle.DefaultForegroundColor);
        AppendColor(sb, "background-color", textStyle.BackgroundColor, TextStyle.DefaultBackgroundColor);
        if ((textStyle.FontStyle & System.Drawing.FontStyle.Bold) > 0)
          sb.Append("font-weight:bold;");
        if ((textStyle.FontStyle & System.Drawing.FontStyle.Italic) > 0)
          sb.Append("font-style:italic;");
        if ((textStyle.FontStyle & System.Drawing.FontStyle.Strikeout) > 0)
          sb.Append("text-decoration:line-through;");
        if ((textStyle.FontStyle & System.Drawing.FontStyle.Underline) > 0)
          sb.Append("text-decoration:underline;");
        sb.Append("}");
        styles.Add(sb.ToString());
      }

      // One memory stream is reused for every icon and emptied before each encode.
      using (var imgStream = new MemoryStream())
      {
        foreach (var kvp in myImages)
        {
          var iconId = kvp.Key;
          sb.Length = 0;
          sb.Append('.').Append(kvp.Value).Append("{display:inline-block;vertical-align:text-bottom;margin-right:2px;");
          var imgSource = myThemedIconManager.Icons[iconId].CurrentImageSource; 
          // The icon is rasterized to 16x16 at 96 dpi; width and height come from this bitmap,
          // while background-size uses the source image's own size.
          var src = AvalonEx.Rasterize(imgSource, DpiResolution.DeviceIndependent96Dpi, new System.Windows.Size(16, 16));
          imgStream.EraseAndRewind();
          var encoder = new PngBitmapEncoder { Frames = { BitmapFrame.Create(src) } };
          encoder.Save(imgStream);
          imgStream.Rewind();
          sb.AppendFormat("background:url('data:image/png;base64,{0}') no-repeat;", Convert.ToBase64String(imgStream.ToArray()));
          sb.AppendFormat("width:{0}px;", src.Width);
          sb.AppendFormat("height:{0}px;", src.Height);
          sb.AppendFormat("background-size: {0}px {1}px;", imgSource.Width, imgSource.Height);
          sb.Append("}");
          styles.Add(sb.ToString());
        }
      }

      var body = new XElement("body");
      var html = new XElement("html", body);
      var doc = new XDocument();
      doc.Add(html);
      // The style element goes in front of body inside html, so all classes are defined before any
      // content that uses them.
      html.AddFirst(styles);
      body.Add(myRoot);

      using (var writer = new XmlTextWriter(myStream, Encoding.UTF8))
      {
        doc.WriteTo(writer);
        writer.Flush();
      }
    }

    private static void AppendColor(StringBuilder builder, string property, System.Drawing.Color color, System.Drawing.Color defaultColor)
    {
      // Empty or default colors produce no declaration, so the browser's default applies; alpha is
      // dropped, and R=255,G=128,B=0 becomes "#ff8000".
      if (color == defaultColor || color == System.Drawing.Color.Empty)
        return;
      builder.Append(property).Append(':');
      if (color == System.Drawing.Color.Transparent)
        builder.Append("transparent");
      else
        builder.AppendFormat("#{0:x2}{1:x2}{2:x2}", color.R, color.G, color.B);
      builder.Append(';');
    }

    private XElement CreateImage(IconId image)
    {
      // The factory names a new entry from the dictionary's current size, so the first icon gets
      // "i0" and the second "i1", and a repeated icon reuses its name.
      var imageClassName = myImages.GetOrCreateValue(image, () => "i" + myImages.Count);
      // The empty content keeps an explicit closing tag; the icon itself comes from the CSS
      // background of its class.
      return new XElement("i", new XAttribute("class", imageClassName), "");
    }

    private XElement CreateLinebreak()
    {
      return new XElement("br");
    }

    private XElement CreateRichText(RichText richText)
    {
      var tag = new XElement("span", new XAttribute("class", "richText"));
      foreach (var part in richText.GetFormattedParts())
      {
        // Hidden parts are left out of the output entirely; default-styled parts get a span with
        // no class.
        if (part.Style == TextStyle.Hidden)
          continue;
        var span = new XElement("span");
        if (part.Style != TextStyle.Default)
        {
          var className = myTextStyles.GetOrCreateValue(part.Style, () => "t" + myTextStyles.Count);
          span.Add(new XAttribute("class", className));
        }
        span.Add(part.Text);
        tag.Add(span);
      }
      return tag;
    }

    private XElement CreateIndent(int level)
    {
      return new XElement("span", new XAttribute("style", "margin-left: " + level * 20 + "px"));
    }
  }
}
