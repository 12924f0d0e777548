/*
 * Measures the delay between a value logged under one fixed key and the same value later logged
 * under a second fixed key, and appends each delay to a text file. A static constructor builds the
 * single instance and reports its instantiation state to SingletonRegistry. The private
 * constructor opens the file for appending, picks a session tag and reads from app settings
 * whether collection is on. Log keeps pending start values keyed by tick timestamp, matches end
 * values against them and removes each matched entry, all under one lock.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Reflection;
using System.IO;
using Torrimex.Toolkit.SettingsPanel;
using Torrimex.Navsuite.SingletonManagement;
using Torrimex.Navsuite.Common;

namespace Torrimex.Toolkit.Stats
{
  public class CPStatistics
  {
    #region instance
    object _Sync = new object();

    private static CPStatistics _Instance;
    public static CPStatistics Instance
    {
      [System.Diagnostics.DebuggerStepThrough]
      get { return _Instance; }
    }

    static CPStatistics()
    {
      SingletonRegistry.SetInstantiationState(MethodInfo.GetCurrentMethod().DeclaringType, InstantiationState.Instantiating);
      _Instance = new CPStatistics();
      SingletonRegistry.SetInstantiationState(MethodInfo.GetCurrentMethod().DeclaringType, InstantiationState.Instantiated);
    }
    #endregion
    string _Session = "";

    String _From = "ChannelValueAltered";
    String _To = "ChannelChangedEventArgsReceived";

    String _Path = "ChannelStats.txt";

    StreamWriter _W = null;

    bool _Enabled = false;

    long _Sum = 0;
    int _N = 0;
    SortedDictionary<long, object> _Val;

    private CPStatistics()
    {
      _W = File.AppendText(_Path);
      NewSession();
      _Val = new SortedDictionary<long, object>();
      _Enabled = AppSettingsHelper.ChannelPerformanceStatisticsEnabled;
    }

    public void Log(string key, object val)
    {
      if (_Enabled && _W != null)
      {
        long t = DateTime.Now.Ticks;
        lock (_Sync)
        {
          // A start entry is keyed by its timestamp, so a second start logged within the same tick
          // is dropped.
          if (key == _From)
          {
            if (!_Val.ContainsKey(t))
            {
              _Val.Add(t, val);
            }
          }
          else if (key == _To && _Val.ContainsValue(val))
          {
            long last = 0;
            // The sorted dictionary iterates in ascending tick order, so the oldest pending start
            // with the same string form is matched first.
            foreach (KeyValuePair<long, object> i in _Val)
            {
              if (i.Value.ToString() == val.ToString())
              {
                last = i.Key;
                long d = DateTime.Now.Ticks - last;
                // Writes a line of the form session|now ticks|  since:|elapsed ticks; the elapsed
                // value is in ticks, not milliseconds.
                _W.WriteLine(_Session + '|' + t + '|' + "  since:" + '|' + d);
                _Sum += d;
                _N++;
                break;
              }
            }
            // When no entry's string form matched, last stays 0 and nothing is removed.
            if (_Val.ContainsKey(last))
            {
              _Val.Remove(last);
            }
          }
          _W.Flush();
        }
      }
    }

    public void NewSession()
    {
      // The session tag is the first three hex digits of a new GUID, so it separates runs in the
      // shared file but can repeat.
      _Session = Guid.NewGuid().ToString("N").Substring(0, 3);
    }

    public override string ToString()
    {
      return "Stats";
    }
  }
}
