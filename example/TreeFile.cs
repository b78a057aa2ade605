using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JetBrains.Application.UI.TreeModels;

namespace Example
{
  /// <summary>Reads a tree from indented text: one node a line, two spaces a level.</summary>
  public static class TreeFile
  {
    public static TreeModel Read(string path) => Parse(File.ReadAllLines(path));

    public static TreeModel Parse(IEnumerable<string> lines)
    {
      var model = new TreeModel();
      var parents = new List<TreeModelNode>();
      foreach (var line in lines.Where(l => l.Trim().Length > 0))
      {
        var level = (line.Length - line.TrimStart(' ').Length) / 2;
        if (level > parents.Count)
          throw new FormatException("Line is indented more than one level below the line above it: " + line);
        parents.RemoveRange(level, parents.Count - level);
        parents.Add(model.AddNode(level == 0 ? null : parents[level - 1], line.Trim()));
      }
      return model;
    }

    /// <summary>The first node, in display order, whose text is the given one.</summary>
    public static TreeModelNode Find(TreeModel model, string text) =>
      model.GetNodes(text).FirstOrDefault() ?? throw new ArgumentException("No node named " + text);
  }
}
