/*
 * Supplies quick-search highlight ranges for elements of a tree view. Each element is mapped to
 * its tree node by the supplied function, and the tree view controller computes where the search
 * text occurs in the element's text.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using JetBrains.Application.UI.Controls.TreeView;
using JetBrains.Application.UI.TreeModels;
using JetBrains.Application.UI.Utils;
using JetBrains.UI.TextHighlighting;
using JetBrains.Util;

namespace JetBrains.Platform.UIInteractive.Ide.TreeGridBrowser
{
  public class TreeModelViewHighlightingProvider : IHighlighingProvider
  {
    private readonly string mySearchText;
    private readonly ITreeViewController myTreeViewController;
    private readonly Func<UIElement, TreeModelNode> myGetNode;
    private readonly Func<UIElement, bool> myIsApplicable;

    public TreeModelViewHighlightingProvider(string searchText,
      ITreeViewController treeViewController, Func<UIElement, TreeModelNode> getNode,
      Func<UIElement, bool> isApplicable)
    {
      mySearchText = searchText;
      myTreeViewController = treeViewController;
      myGetNode = getNode;
      myIsApplicable = isApplicable;
    }

    public IEnumerable<HighlightedRange> GetHighlightings(UIElement element, string text)
    {
      // Returns an empty list when the controller has no quick search or the element has no node.
      if (!myTreeViewController.QuickSearchSupported) return EmptyList<HighlightedRange>.InstanceList;
      var node = myGetNode(element);
      if (node == null) return EmptyList<HighlightedRange>.InstanceList;
      return myTreeViewController.GetQuickSearchHighlightings(node, 0, text, mySearchText);
    }

    /// <summary>
    /// Reuses the applicability predicate rather than checking whether any ranges exist.
    /// </summary>
    public bool HasHighlightings(UIElement host)
    {
      return myIsApplicable(host);
    }

    public bool IsApplicable(UIElement host)
    {
      return myIsApplicable(host);
    }
  }
}
