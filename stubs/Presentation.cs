// Stand-in for the host platform: rich text, icons and the presentation of tree nodes.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Linq;
using JetBrains.Application.UI.TreeModels;
using JetBrains.UI.Icons;

namespace JetBrains.UI.Icons
{
  /// <summary>Identifies an icon; two ids are equal when they name the same icon.</summary>
  public class IconId
  {
    public IconId(string name)
    {
      Name = name;
    }

    public string Name { get; }

    public override bool Equals(object obj) => obj is IconId other && other.Name == Name;
    public override int GetHashCode() => Name.GetHashCode();
  }
}

namespace JetBrains.UI.RichText
{
  public record struct TextStyle(FontStyle FontStyle, Color ForegroundColor, Color BackgroundColor, bool IsHidden = false)
  {
    public static readonly Color DefaultForegroundColor = Color.Empty;
    public static readonly Color DefaultBackgroundColor = Color.Empty;
    public static readonly TextStyle Default = new TextStyle(FontStyle.Regular, DefaultForegroundColor, DefaultBackgroundColor);
    public static readonly TextStyle Hidden = Default with {IsHidden = true};
  }

  public class RichTextPart
  {
    public RichTextPart(string text, TextStyle style)
    {
      Text = text;
      Style = style;
    }

    public string Text { get; }
    public TextStyle Style { get; }
  }

  /// <summary>Text made of parts, each with its own style.</summary>
  public class RichText
  {
    private readonly List<RichTextPart> myParts = new List<RichTextPart>();

    public RichText()
    {
    }

    public RichText(string text) : this(text, TextStyle.Default)
    {
    }

    public RichText(string text, TextStyle style)
    {
      Append(text, style);
    }

    /// <summary>The plain text of every part, hidden ones included.</summary>
    public string Text => string.Concat(myParts.Select(part => part.Text));

    public RichText Append(string text, TextStyle style)
    {
      myParts.Add(new RichTextPart(text, style));
      return this;
    }

    public IList<RichTextPart> GetFormattedParts() => myParts.AsReadOnly();

    public static explicit operator string(RichText text) => text.Text;

    public override bool Equals(object obj) =>
      obj is RichText other && other.myParts.Select(p => (p.Text, p.Style)).SequenceEqual(myParts.Select(p => (p.Text, p.Style)));

    public override int GetHashCode() => Text.GetHashCode();

    public override string ToString() => Text;
  }
}

namespace JetBrains.Application.UI.Controls.Utils
{
  public enum ImagePlacement
  {
    Left,
    Right,
    BeforeText = Left,
    AfterText = Right
  }

  public class PresentableItemImage
  {
    public PresentableItemImage(IconId icon, ImagePlacement placement, string toolTipText = null)
    {
      Icon = icon;
      Placement = placement;
      ToolTipText = toolTipText;
    }

    public IconId Icon { get; }
    public ImagePlacement Placement { get; }
    public string ToolTipText { get; }

    public override bool Equals(object obj) =>
      obj is PresentableItemImage other && Equals(other.Icon, Icon) && other.Placement == Placement && other.ToolTipText == ToolTipText;

    public override int GetHashCode() => Icon?.GetHashCode() ?? 0;
  }

  public interface IPresentableItem
  {
    JetBrains.UI.RichText.RichText RichText { get; }
    Collection<PresentableItemImage> Images { get; }
  }

  public class PresentableItem : IPresentableItem
  {
    public JetBrains.UI.RichText.RichText RichText { get; set; } = new JetBrains.UI.RichText.RichText();
    public Collection<PresentableItemImage> Images { get; } = new Collection<PresentableItemImage>();
  }

  public struct PresentationState
  {
    public bool Expanded { get; set; }
    public bool Focused { get; set; }
    public bool Selected { get; set; }
  }

  /// <summary>Fills a presentable item from a model object; the default one leaves it empty.</summary>
  public class StructuredPresenter<TModel, TItem>
  {
    public static readonly StructuredPresenter<TModel, TItem> Default = new StructuredPresenter<TModel, TItem>();

    public virtual void UpdateItem(TModel model, TItem item, PresentationState state)
    {
    }
  }
}

namespace JetBrains.Application.UI.TreeBrowser
{
  public interface ITreeViewCellPresentationsProvider
  {
    JetBrains.Application.UI.Controls.Utils.IPresentableItem[] GetCellPresentations(TreeModelNode treeModelNode);
  }
}
