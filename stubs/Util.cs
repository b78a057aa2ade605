// Stand-in for the host platform: the general helpers that the project's files call (collections,
// strings, disposables, logging, file paths and message boxes).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using JetBrains.DataFlow;

namespace JetBrains.Util
{
  public enum LoggingLevel
  {
    ERROR,
    WARN,
    VERBOSE,
    TRACE
  }

  public interface ILogger
  {
    void Trace(string format, params object[] args);
    void Error(string message);
    void LogBracket(Lifetime lifetime, LoggingLevel level, string format, params object[] args);
  }

  public static class EmptyList<T>
  {
    public static readonly IList<T> InstanceList = new T[0];
  }

  public static class JetFunc<T>
  {
    public static readonly Func<T, bool> True = _ => true;

    /// <summary>A parameterless predicate that always answers false.</summary>
    public static readonly Func<bool> False = () => false;
  }

  public static class Disposable
  {
    public static readonly IDisposable Empty = CreateAction(() => { });

    public static IDisposable CreateAction(Action dispose) => new ActionDisposable(dispose);

    public static IDisposable CreateBracket(Action opening, Action closing)
    {
      opening();
      return CreateAction(closing);
    }

    /// <summary>Creates the parts in order and disposes them in reverse order.</summary>
    public static IDisposable CreateCompositeDisposable(params Func<IDisposable>[] parts)
    {
      var created = parts.Select(part => part()).ToList();
      created.Reverse();
      return CreateAction(() => created.ForEach(part => part.Dispose()));
    }

    private class ActionDisposable : IDisposable
    {
      private Action myDispose;

      public ActionDisposable(Action dispose)
      {
        myDispose = dispose;
      }

      public void Dispose() => Interlocked.Exchange(ref myDispose, null)?.Invoke();
    }
  }

  public static class CollectionUtil
  {
    public static bool IsNullOrEmpty<T>(IEnumerable<T> items) => items == null || !items.Any();
  }

  public static class EqualityComparer
  {
    public static IEqualityComparer<T> Create<T>(Func<T, T, bool> equals, Func<T, int> getHashCode) => new DelegateComparer<T>(equals, getHashCode);

    private class DelegateComparer<T> : IEqualityComparer<T>
    {
      private readonly Func<T, T, bool> myEquals;
      private readonly Func<T, int> myGetHashCode;

      public DelegateComparer(Func<T, T, bool> equals, Func<T, int> getHashCode)
      {
        myEquals = equals;
        myGetHashCode = getHashCode;
      }

      public bool Equals(T x, T y) => myEquals(x, y);
      public int GetHashCode(T obj) => myGetHashCode(obj);
    }
  }

  public static class Pair
  {
    public static KeyValuePair<TFirst, TSecond> Of<TFirst, TSecond>(TFirst first, TSecond second) => new KeyValuePair<TFirst, TSecond>(first, second);
  }

  public static class AssertionWithSensitiveData
  {
    public static void Fail(string message, params object[] data) =>
      JetBrains.Util.Logging.Logger.LogMessage(LoggingLevel.ERROR, message + ": " + string.Join(", ", data));
  }

  public static class CollectionExtensions
  {
    public static bool IsEmpty<T>(this IEnumerable<T> items) => !items.Any();

    public static void ForEach<T>(this IEnumerable<T> items, Action<T> action)
    {
      foreach (var item in items)
        action(item);
    }

    public static IList<T> ToIList<T>(this IEnumerable<T> items) => items.ToList();

    public static IList<T> AsIList<T>(this IEnumerable<T> items) => items as IList<T> ?? items.ToList();

    public static T[] AsArray<T>(this IEnumerable<T> items) => items as T[] ?? items.ToArray();

    public static void AddRange<T>(this ICollection<T> collection, IEnumerable<T> items)
    {
      foreach (var item in items)
        collection.Add(item);
    }

    public static int IndexOf<T>(this IEnumerable<T> items, T item, IEqualityComparer<T> comparer)
    {
      var index = 0;
      foreach (var candidate in items)
      {
        if (comparer.Equals(candidate, item))
          return index;
        index++;
      }
      return -1;
    }

    public static TValue GetOrCreateValue<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, Func<TValue> create)
    {
      if (!dictionary.TryGetValue(key, out var value))
        dictionary[key] = value = create();
      return value;
    }

    public static TValue TryGetValue<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, TValue defaultValue) =>
      dictionary.TryGetValue(key, out var value) ? value : defaultValue;
  }

  public static class StringUtil
  {
    private static readonly ConditionalWeakTable<object, string> ourNames = new ConditionalWeakTable<object, string>();
    private static readonly Random ourRandom = new Random();

    public static string GenerateRandomNameForObject(object o) =>
      ourNames.GetValue(o, _ => { lock (ourRandom) return o.GetType().Name + "#" + ourRandom.Next(0x10000).ToString("X4"); });

    public static string FormatEx(this string format, params object[] args) => string.Format(format, args);

    public static bool IsNullOrEmpty(this string s) => string.IsNullOrEmpty(s);

    public static bool IsNullOrWhitespace(this string s) => string.IsNullOrWhiteSpace(s);
  }

  public static class StreamExtensions
  {
    public static void Rewind(this Stream stream) => stream.Position = 0;

    public static void EraseAndRewind(this Stream stream)
    {
      stream.SetLength(0);
      stream.Position = 0;
    }
  }

  /// <summary>An absolute path on the file system.</summary>
  public class FileSystemPath
  {
    public static readonly FileSystemPath Empty = new FileSystemPath("");

    private FileSystemPath(string fullPath)
    {
      FullPath = fullPath;
    }

    public string FullPath { get; }

    public static FileSystemPath Parse(string path) => new FileSystemPath(path == "" ? "" : Path.GetFullPath(path));

    public void CopyFile(FileSystemPath destination, bool overwrite) => File.Copy(FullPath, destination.FullPath, overwrite);

    public string ReadAllText() => File.ReadAllText(FullPath);
  }

  public static class FileSystemDefinition
  {
    /// <summary>The characters that no path may hold on the host's file system: quotes, angle brackets, the bar and control characters.</summary>
    public static readonly char[] InvalidPathChars = "\"<>|".Concat(Enumerable.Range(0, 32).Select(i => (char) i)).ToArray();

    /// <summary>Creates a new file in the temporary folder (or the given one) and writes its content.</summary>
    public static FileSystemPath CreateTemporaryFile(FileSystemPath folder, string extension, string prefix, Action<Stream> writeContent)
    {
      var directory = folder?.FullPath ?? Path.GetTempPath();
      var path = Path.Combine(directory, prefix + Guid.NewGuid().ToString("N") + extension);
      using (var stream = File.Create(path))
        writeContent(stream);
      return FileSystemPath.Parse(path);
    }
  }

  /// <summary>
  /// The host's message boxes. This stand-in opens no window: it writes the message to the error
  /// output and keeps the last one, so a run can read it back.
  /// </summary>
  public static class MessageBox
  {
    public static string LastMessage { get; private set; }

    public static void ShowError(string text) => Show("Error", text);

    /// <summary>
    /// The owner handle is ignored in this stub, while the host's message box uses it as the parent
    /// window of the dialog.
    /// </summary>
    public static void ShowInfo(string text, string caption, IntPtr owner) => Show(caption, text);

    private static void Show(string caption, string text)
    {
      LastMessage = text;
      Console.Error.WriteLine("[{0}] {1}", caption, text);
    }
  }
}

namespace JetBrains.Util.Special
{
  public static class SpecialExtensions
  {
    public static TResult IfNotNull<T, TResult>(this T value, Func<T, TResult> map) where T : class where TResult : class =>
      value == null ? null : map(value);
  }
}

namespace JetBrains.Util.Concurrency
{
  public static class SyncExtensions
  {
    /// <summary>Holds the monitor of the given object until the result is disposed.</summary>
    public static IDisposable Using(object lockObject)
    {
      Monitor.Enter(lockObject);
      return Disposable.CreateAction(() => Monitor.Exit(lockObject));
    }
  }
}

namespace JetBrains.Util.Logging
{
  /// <summary>Writes messages at WARN or above to the error output; lower levels are dropped.</summary>
  public class Logger : ILogger
  {
    private readonly string myName;

    private Logger(string name)
    {
      myName = name;
    }

    public static ILogger GetLogger(string name) => new Logger(name);

    public static ILogger GetLogger<T>() => new Logger(typeof(T).FullName);

    public static void LogMessage(LoggingLevel level, string message)
    {
      if (level <= LoggingLevel.WARN)
        Console.Error.WriteLine("{0}: {1}", level, message);
    }

    public static void LogError(string format, params object[] args) => LogMessage(LoggingLevel.ERROR, string.Format(format, args));

    public static void LogException(Exception e) => LogMessage(LoggingLevel.ERROR, e.ToString());

    public static void LogException(string message, Exception e) => LogMessage(LoggingLevel.ERROR, message + ": " + e);

    public static void Catch(Action action) => Catch(null, action);

    public static void Catch(string activity, Action action)
    {
      try
      {
        action();
      }
      catch (Exception e)
      {
        LogException(activity ?? "Caught", e);
      }
    }

    public static void CatchIgnore(Action action)
    {
      try
      {
        action();
      }
      catch (Exception)
      {
      }
    }

    public void Trace(string format, params object[] args) => LogMessage(LoggingLevel.TRACE, myName + ": " + string.Format(format, args));

    public void Error(string message) => LogMessage(LoggingLevel.ERROR, myName + ": " + message);

    public void LogBracket(Lifetime lifetime, LoggingLevel level, string format, params object[] args)
    {
      var message = myName + ": " + string.Format(format, args);
      lifetime.AddBracket(() => LogMessage(level, "Begin " + message), () => LogMessage(level, "End " + message));
    }
  }
}
