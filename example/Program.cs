/*
 * Runs one demonstration, chosen by the verb on the command line: tree export, tree walking, a
 * tree model provider, the Add Reference action, the hyperlink cursor or a result list. Main
 * parses the arguments into Options and dispatches on the verb. Each verb method builds what it
 * needs from a tree file or its arguments, prints what it observes and returns the exit code.
 * Unless --show is given, the export and result-list verbs drive their WinForms windows
 * themselves, through Application.Idle or the form's Shown event.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using JetBrains.Application.Interop.NativeHook;
using JetBrains.Application.ResultList;
using JetBrains.Application.StdApplicationUI;
using JetBrains.Application.Threading;
using JetBrains.Application.UI.Actions;
using JetBrains.Application.UI.Components.UIApplication;
using JetBrains.Application.UI.Help;
using JetBrains.Application.UI.Progress;
using JetBrains.Application.UI.TreeBrowser;
using JetBrains.Application.UI.TreeModels;
using JetBrains.Application.DataContext;
using JetBrains.Application.UI.Controls.TreeListView.Contracts;
using JetBrains.DataFlow;
using JetBrains.DocumentManagers.Transactions;
using JetBrains.IDE.ResultList;
using JetBrains.Interop.WinApi;
using JetBrains.Platform.UIInteractive.Ide.AddReference.Action;
using JetBrains.Platform.UIInteractive.Ide.Hyperlink;
using JetBrains.Platform.UIInteractive.Ide.ResultList;
using JetBrains.Platform.UIInteractive.Ide.TreeBrowser.Exporting;
using JetBrains.Platform.UIInteractive.Ide.TreeBrowserWPF;
using JetBrains.Platform.UIInteractive.Ide.TreeGridBrowser;
using JetBrains.Platform.UIInteractive.Ide.TreeGridBrowser.Revised.Exporting;
using JetBrains.ProjectModel;
using JetBrains.TextControl;
using JetBrains.UI.Controls.GotoByName;

namespace Example
{
  public static class Program
  {
    private const string Usage = @"Usage: Example VERB ARGS
  export text|xml|html TREEFILE [--select NODE]... [--not-recursive] [--save PATH] [--show]
  export-revised text|xml|html TREEFILE [--node NODE]... [--not-recursive]
  walk TREEFILE [--from NODE]
  provider TREEFILE
  add-reference PROJECT [OTHER_PROJECT]... [--search TEXT] [--no-solution] [--no-project] [--no-collector]
  hyperlink
  result-list [--show]";

    /// <summary>
    /// The clipboard, SendKeys and the WinForms windows used below need a single-threaded
    /// apartment.
    /// </summary>
    [STAThread]
    public static int Main(string[] args)
    {
      var options = new Options(args);
      try
      {
        // An empty command line leaves Verb null, and an unknown verb matches no case. Both fall
        // through to the usage text and exit code 2, as does an ArgumentException from a verb
        // method once its message is printed.
        switch (options.Verb)
        {
          case "export": return Export(options);
          case "export-revised": return ExportRevised(options);
          case "walk": return Walk(options);
          case "provider": return Provider(options);
          case "add-reference": return AddReference(options);
          case "hyperlink": return Hyperlink();
          case "result-list": return ResultList(options);
        }
      }
      catch (ArgumentException e)
      {
        Console.Error.WriteLine(e.Message);
      }
      Console.Error.WriteLine(Usage);
      return 2;
    }

    private static ExportTreeViewFormat ParseFormat(string name) =>
      name switch
      {
        "text" => ExportTreeViewFormat.Text,
        "xml" => ExportTreeViewFormat.Xml,
        "html" => ExportTreeViewFormat.Html,
        _ => throw new ArgumentException("Unknown format " + name)
      };

    /// <summary>
    /// Exports a tree panel's content as the IDE does: the provider exports into a file that opens in
    /// the export dialog. Unless --show is given, the example then works the dialog as a user would:
    /// it copies the text to the clipboard and prints it, saves to --save PATH if given, and closes.
    /// </summary>
    private static int Export(Options options)
    {
      // Argument throws ArgumentException when the format or tree file is missing, and ParseFormat
      // throws for anything but text, xml or html.
      var format = ParseFormat(options.Argument(0));
      var descriptor = TreeHost.ReadDescriptor(options.Argument(1));
      // Each --select text resolves to the first node with that text, and an unknown text throws.
      // With no --select the list is empty, so Export below gets false for selection.Count > 0.
      var selection = options.All("--select").Select(text => TreeFile.Find(descriptor.Model, text)).ToList();
      var locks = new ShellLocks();
      var mainWindow = new MainWindow();
      var application = new UIApplication(locks, mainWindow);
      var context = new SimpleDataContext(TreeHost.TreePanelDataRules(descriptor, selection), application, new HelpSystem());
      var provider = new TreeModelCellPresentationsExportProvider(new UITaskExecutorSwitchingImplementation(), application.Theming, locks, mainWindow);

      var isApplicable = provider.IsApplicable(context, format);
      Console.WriteLine("Applicable: {0}", isApplicable);
      if (!isApplicable)
        return 1;
      // The idle handler is registered before Export because it waits for the dialog that the
      // export opens. With --show nothing is registered, and the dialog is left to the user.
      if (!options.Has("--show"))
        DialogUser.WorkNextDialog(options.Value("--save"));
      var exported = provider.Export(context, format, selection.Count > 0, !options.Has("--not-recursive"));
      // The exit code is 0 only when Export returns true and JetBrains.Util.MessageBox.LastMessage
      // is still null.
      return exported && JetBrains.Util.MessageBox.LastMessage == null ? 0 : 1;
    }

    private static int ExportRevised(Options options)
    {
      var format = options.Argument(0);
      var model = TreeFile.Read(options.Argument(1));
      var nodes = options.All("--node").Select(text => TreeFile.Find(model, text)).ToList();
      var recursively = !options.Has("--not-recursive");
      var output = new MemoryStream();
      ITreeModelExportWriter writer = format switch
      {
        "text" => new TreeModelExportTextWriter(output),
        "xml" => new TreeModelExportXmlWriter(output),
        "html" => new TreeModelExportHtmlWriter(output, new JetBrains.Application.UI.Components.Theming.Theming()),
        _ => throw new ArgumentException("Unknown format " + format)
      };
      try
      {
        // With no --node the whole model is exported, with one node the single-node overload is
        // used, and with two or more the list overload. Only the last two take recursively, so
        // --not-recursive matters only with --node.
        if (nodes.Count == 0)
          TreeModelExporter.Export(model, writer, new NodeExportPresentation());
        else if (nodes.Count == 1)
          TreeModelExporter.Export(nodes[0], writer, new NodeExportPresentation(), recursively);
        else
          TreeModelExporter.Export(nodes, writer, new NodeExportPresentation(), recursively);
      }
      catch (Exception e) when (format == "html")
      {
        // The filter catches exceptions only for html. Exceptions from the text and xml writers
        // are not caught here.
        Console.Error.WriteLine("The HTML export needs WPF imaging, which is not available here: {0}", e.Message);
        return 1;
      }
      // ToArray copies the bytes even from a closed stream, so a fresh stream at position 0 reads
      // everything written. StreamReader decodes as UTF-8 unless a byte order mark says otherwise.
      Console.WriteLine(new StreamReader(new MemoryStream(output.ToArray())).ReadToEnd());
      return 0;
    }

    private static int Walk(Options options)
    {
      var model = TreeFile.Read(options.Argument(0));
      var from = options.Value("--from");
      if (from == null)
      {
        foreach (var node in TreeModelIteratorHelper.Enumerate(model))
          Console.WriteLine(node);
        return 0;
      }
      var start = TreeFile.Find(model, from);
      // Starting from the first node with the --from text, prints its neighbours within
      // model.Roots under a predicate that accepts every node. A null neighbour prints as (none).
      Console.WriteLine("Next: {0}", TreeModelIteratorHelper.Next(model, start, model.Roots, _ => true)?.ToString() ?? "(none)");
      Console.WriteLine("Previous: {0}", TreeModelIteratorHelper.Previous(model, start, model.Roots, _ => true)?.ToString() ?? "(none)");
      return 0;
    }

    private static int Provider(Options options)
    {
      var model = TreeFile.Read(options.Argument(0));
      var provider = new TreeModelProviderFromTreeModel(model);
      // Indents two spaces per level and prints each child's parent as given by the state-restore
      // support (null shows as root). It recurses only where HasChildren is true.
      void Print(object parent, int level)
      {
        foreach (var child in provider.GetChildren(parent))
        {
          var parentOfChild = provider.GetStateRestoreSupport().GetAdvanced().GetParent(child);
          Console.WriteLine("{0}{1} (parent: {2}, identity: {3})", new string(' ', level * 2), child, parentOfChild ?? "root", provider.GetStateRestoreSupport().GetIdentity(child));
          if (provider.HasChildren(child))
            Print(child, level + 1);
        }
      }
      Print(provider.Root, 0);

      // The handlers are attached before the update so the events raised by adding the node are
      // printed as they fire.
      provider.GetChangeTracker().ModelChanging += _ => Console.WriteLine("ModelChanging");
      provider.GetChangeTracker().NotifyReset += (_, node, type) => Console.WriteLine("NotifyReset {0} of the {1}", type, node == provider.Root ? "root" : node);
      provider.GetChangeTracker().ModelChanged += _ => Console.WriteLine("ModelChanged");
      Console.WriteLine("Adding a root node \"added\":");
      // A null parent makes "added" a root. The roots are then read back through the provider, not
      // the model.
      model.Update(() => model.AddNode(null, "added"));
      Console.WriteLine("Roots now: {0}", string.Join(", ", provider.GetChildren(provider.Root).Cast<object>()));
      return 0;
    }

    private static int AddReference(Options options)
    {
      var solution = new Solution("Example", new ShellLocks(), new ProjectModelEditor());
      var projects = options.Arguments.Select(solution.AddProject).ToList();
      // The first named project goes into the context unless --no-project is given or no project
      // was named.
      var project = !options.Has("--no-project") && projects.Count > 0 ? projects[0] : null;
      var menuComponent = new GotoByNameMenuComponent();
      var context = ProjectHost.AddReferenceContext(solution, !options.Has("--no-solution"), project, !options.Has("--no-collector"), options.Value("--search"), menuComponent);

      var action = new AddReferenceAction();
      var available = action.Update(context, new ActionPresentation(), () => false);
      Console.WriteLine("Available: {0}", available);
      // Execute runs even when Update returned false, so the output shows the action's behaviour
      // in both cases.
      action.Execute(context, () => { });
      var menu = menuComponent.OpenMenu;
      if (menu == null)
      {
        Console.WriteLine("No menu was opened.");
        // When no menu opened, the exit code is 1 only if Update had reported the action
        // available; otherwise it is 0.
        return available ? 1 : 0;
      }
      Console.WriteLine("Menu: {0}", menu.Model.CaptionText.Value);
      Console.WriteLine("Items: {0}", string.Join(", ", menu.Model.Items));
      Console.WriteLine("Search text: {0}", menu.InitialText ?? "(none)");
      menu.Close();
      return 0;
    }

    private static int Hyperlink()
    {
      var textControl = new SimpleTextControl();
      // The hyperlink cursor is set for this lifetime, and terminating it in the fifth step
      // removes the hyperlink.
      var lifetime = Lifetimes.Define();
      void Step(string what, Action act)
      {
        act();
        // A zero handle prints as not set. Any other handle prints as its StockCursors name, or as
        // a number when no member has that value.
        var cursor = User32Dll.CurrentCursor;
        Console.WriteLine("{0}: cursor {1}", what, cursor == IntPtr.Zero ? "not set" : ((StockCursors) cursor.ToInt32()).ToString());
      }

      Step("Mouse over the text control", () => textControl.Window.MoveMouse(new Point(10, 10)));
      Step("Hyperlink shown", () => new TextControlClickNavigation().SetHyperlinkCursor(lifetime.Lifetime, textControl));
      // Sets the I-beam directly, as the system would, so the next mouse move shows which cursor
      // the control sets while the lifetime lasts.
      Step("Cursor reset by the system", () => User32Dll.SetCursor(new IntPtr((int) StockCursors.IBeam)));
      Step("Mouse moves over the text control", () => textControl.Window.MoveMouse(new Point(20, 10)));
      Step("Hyperlink gone", lifetime.Terminate);
      Step("Mouse moves over the text control", () => textControl.Window.MoveMouse(new Point(30, 10)));
      return 0;
    }

    /// <summary>The result list that the example's list box shows.</summary>
    private class ListResults : IResultListHandler
    {
      public Action GoToNextLocation(Lifetime lifetimeExec, IDataContext context, ActionPresentation presentation) => null;
      public Action GoToPrevLocation(Lifetime lifetimeExec, IDataContext context, ActionPresentation presentation) => null;
      /// <summary>
      /// This text is what the "Current result list" line prints once the handler becomes current.
      /// </summary>
      public override string ToString() => "the example's list";
    }

    /// <summary>
    /// Shows a list bound as a result list. Unless --show is given, the example focuses the list,
    /// presses Return in it, moves the focus away and closes the form.
    /// </summary>
    private static int ResultList(Options options)
    {
      // The lifetime bounds the automation's subscriptions, the binding and the three print
      // handlers, and it is terminated after the form closes.
      var lifetime = Lifetimes.Define();
      var manager = new ResultListManager();
      // The automation makes ListResults the manager's current result list when focus enters the
      // list or an item is executed.
      var automation = new UIResultListPublisherAutomation(lifetime.Lifetime, manager, new ListResults());
      var form = new Form {Text = "Result list", Width = 300, Height = 200};
      var list = new ListBox {Dock = DockStyle.Fill, Items = {"first result", "second result"}};
      var other = new TextBox {Dock = DockStyle.Bottom};
      form.Controls.Add(list);
      form.Controls.Add(other);
      try
      {
        UIResultListPublisherBehavior.BindToWinForms(lifetime.Lifetime, automation, list, new WindowsHookManager(), new UIApplication(new ShellLocks(), new MainWindow()));
      }
      catch (TypeInitializationException e)
      {
        // The behaviour class also registers a WPF attached property when it is first used.
        Console.Error.WriteLine("The result list behaviour needs WPF, which is not available here: {0}", e.InnerException?.Message);
        return 1;
      }

      automation.IsKeyboardFocusWithin.Change.Advise(lifetime.Lifetime, e => Console.WriteLine("Focus within the list: {0}", e.New));
      automation.ItemExecuted.Advise(lifetime.Lifetime, () => Console.WriteLine("Item executed"));
      manager.CurrentResultList.Change.Advise(lifetime.Lifetime, e => Console.WriteLine("Current result list: {0}", e.New?.ToString() ?? "none"));

      // The scripted run focuses the list, lets DoEvents deliver the focus change, presses Return
      // with SendWait, moves focus to the text box, delivers that and closes the form.
      if (!options.Has("--show"))
        form.Shown += (sender, args) =>
        {
          list.Focus();
          Application.DoEvents();
          SendKeys.SendWait("{ENTER}");
          other.Focus();
          Application.DoEvents();
          form.Close();
        };
      Application.Run(form);
      lifetime.Terminate();
      return 0;
    }
  }
}
