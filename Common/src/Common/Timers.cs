/*
 * Measures named timings with stopwatches held in one shared instance and writes them as JSON
 * lines to a daily log file. On enables timing and sets the log directory. The first Start after
 * that, or a call to Initialise, clears the stopwatches and starts a "Total" one, and later Start
 * calls add further named stopwatches. GetElapsed stops them all and returns their milliseconds
 * with the subject and context; by default it then clears the stopwatches and the context, so the
 * next Start begins a new run. LogElapsed appends that JSON to Timings.yyyyMMdd.log in the log
 * directory, and Off disables timing and forgets the directory.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Common
{
  public sealed class Timers
  {
    private static readonly Timers Singleton = new Timers();
    private readonly Dictionary<string, Stopwatch> _stopwatches;
    private string _currentContext;
    private string _currentSubject;
    private string _logDir;
    private string _logFileName;
    private DateTime _currentDate;
    private bool _enabled;

    private Timers()
    {
      _stopwatches = new Dictionary<string, Stopwatch>();
    }

    private static bool Enabled
    {
      get { return Singleton._enabled; }
    }

    public static void On(string logDir, string subject = null)
    {
      Enable(true);

      Singleton._currentSubject = subject;
      Singleton._logDir = logDir;
      Singleton._currentDate = DateTime.MinValue;
      Singleton._logFileName = null;
    }

    public static void Off()
    {
      Enable(false);

      Singleton._currentSubject = null;
      Singleton._logDir = null;
      Singleton._currentDate = DateTime.MinValue;
      Singleton._logFileName = null;
    }

    public static void Initialise(string subject, string context)
    {
      // Subject and context are stored even while timing is disabled, and a null argument keeps
      // the previous value, so Start can pass nulls just to restart the stopwatches.
      if (subject != null)
      {
        Singleton._currentSubject = subject;
      }

      if (context != null)
      {
        Singleton._currentContext = context;
      }

      if (!Enabled)
      {
        return;
      }

      Reset();

      AddStopWatch("Total"); // Fixed starter
    }

    public static void Start(string timerName)
    {
      if (!Enabled)
      {
        return;
      }

      // First one automatically initialises
      if (Singleton._stopwatches.Count == 0)
      {
        Initialise(null, null);
      }

      // Only start if doesn't already exist
      if (Singleton._stopwatches.ContainsKey(timerName))
      {
        return;
      }

      // Dictionary.Add would throw on a name already present, which the check above rules out; a
      // repeated name keeps its existing stopwatch instead of restarting it.
      AddStopWatch(timerName);
    }

    public static string GetElapsed(bool reset = true)
    {
      if (!Enabled)
      {
        return null;
      }

      foreach (var timer in Singleton._stopwatches)
      {
        timer.Value.Stop();
      }

      // The timings are captured after every stopwatch has stopped and before Reset clears them;
      // when enabled, the result is a JSON object even if no timers ran. Resetting clears the
      // context but keeps the subject.
      var elapsedAsJson = GetElapsedAsJson();

      if (reset)
      {
        Reset(true);
      }

      return elapsedAsJson.ToString(Formatting.None);
    }

    public static void LogElapsed(bool reset = true)
    {
      // Lazy instantiate the log file name as we just need to know it's not null at this point
      MakeFileName();

      // MakeFileName leaves the name null when no log directory was given, so logging is skipped
      // entirely.
      if (Singleton._logFileName == null)
      {
        return;
      }

      // If no timings we can bail
      var elapsed = GetElapsed(reset);
      if (elapsed == null)
      {
        return;
      }

      // Write to log file
      try
      {
        // Each call appends one single-line JSON object; an IOException from the write is
        // swallowed and that entry is lost.
        File.AppendAllText(Singleton._logFileName,
          elapsed + Environment.NewLine);
      }
      catch (IOException)
      {
      }
    }

    public static void Stop(string timerName)
    {
      // Stopping does not remove the entry, so a later Start with the same name leaves it stopped.
      if (Singleton._stopwatches.ContainsKey(timerName))
      {
        Singleton._stopwatches[timerName].Stop();
      }
    }

    private static void Enable(bool enabled)
    {
      Singleton._enabled = enabled;
      Singleton._currentDate = DateTime.MinValue;
      Singleton._logFileName = null;

      Reset();
    }

    private static void Reset(bool resetContext = false)
    {
      Singleton._stopwatches.Clear();

      if (resetContext)
      {
        Singleton._currentContext = null;
      }
    }

    private static void AddStopWatch(string name)
    {
      Singleton._stopwatches.Add(name, Stopwatch.StartNew());
    }

    private static JObject GetElapsedAsJson()
    {
      var json = new JObject();

      foreach (var stopWatch in Singleton._stopwatches)
      {
        json.Add(new JProperty(stopWatch.Key, stopWatch.Value.ElapsedMilliseconds));
      }

      var root = new JObject();
      // The timestamp is the current time converted to UTC, and a missing subject or context is
      // written as "Unknown".
      root.Add(new JProperty("DateTime", DateTime.Now.ToUniversalTime()));
      root.Add(new JProperty("Subject", Singleton._currentSubject ?? "Unknown"));
      root.Add(new JProperty("Context", Singleton._currentContext ?? "Unknown"));
      root.Add(new JProperty("Timers", json));

      return root;
    }

    private static void MakeFileName()
    {
      if (string.IsNullOrEmpty(Singleton._logDir))
      {
        Singleton._logFileName = null;
        return;
      }

      // Already done
      if (Singleton._currentDate == DateTime.Now.Date)
      {
        return;
      }

      // The name is rebuilt only when the local date changes, and On, Off and Enable set
      // _currentDate to MinValue to force a rebuild; a directory D gives D\Timings.yyyyMMdd.log
      // for today's date.
      Singleton._currentDate = DateTime.Now.Date;

      const string identifier = "Timings";
      var date = Singleton._currentDate.ToString("yyyyMMdd");
      Singleton._logFileName = $@"{Singleton._logDir}\{identifier}.{date}.log";
    }
  }
}
