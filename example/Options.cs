/*
 * Splits a command line into a verb (the first argument), positional arguments and options.
 * Options named in ourValueOptions take the next argument as their value, and any other "--"
 * argument is a flag with a null value. Repeated options are all kept in order, so All yields
 * every value and Value yields the first.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Example
{
  /// <summary>A verb, its arguments, and options: flags (--name) or values (--name VALUE).</summary>
  public class Options
  {
    private static readonly string[] ourValueOptions = {"--select", "--save", "--node", "--from", "--search"};
    private readonly List<KeyValuePair<string, string>> myOptions = new List<KeyValuePair<string, string>>();

    public Options(string[] args)
    {
      Verb = args.FirstOrDefault();
      // Index 0 is the verb, so scanning starts at 1. For "export text --select a b", --select
      // takes "a" and "b" becomes the second argument.
      for (var i = 1; i < args.Length; i++)
      {
        if (!args[i].StartsWith("--"))
          Arguments.Add(args[i]);
        else if (!ourValueOptions.Contains(args[i]))
          myOptions.Add(new KeyValuePair<string, string>(args[i], null));
        else if (i + 1 < args.Length)
          myOptions.Add(new KeyValuePair<string, string>(args[i], args[++i]));
        else
          throw new ArgumentException(args[i] + " needs a value");
      }
    }

    public string Verb { get; }
    public List<string> Arguments { get; } = new List<string>();

    public string Argument(int index) => index < Arguments.Count ? Arguments[index] : throw new ArgumentException("Missing argument " + (index + 1));

    public bool Has(string name) => myOptions.Any(option => option.Key == name);

    public string Value(string name) => All(name).FirstOrDefault();

    public IEnumerable<string> All(string name) => myOptions.Where(option => option.Key == name).Select(option => option.Value);
  }
}
