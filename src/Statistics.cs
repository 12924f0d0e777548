/*
 * Writes every logged key and value to a pipe-delimited file and times the gap between two
 * configurable keys. The singleton is built as in the channel statistics class, and its
 * constructor also registers it with SettingsManager, which exposes the Setting properties.
 * Logging stays off until Enabled or Path turns it on. Log stamps each line with the session tag
 * and ticks, remembers when the start key arrives, and on the end key writes the elapsed
 * milliseconds as another entry and adds them to the running average. Changing either key resets
 * the average.
 */
using System;
using System.Runtime.InteropServices;
using System.Reflection;
using System.IO;
using Torrimex.Toolkit.SettingsPanel;
using Torrimex.Navsuite.SingletonManagement;

namespace Torrimex.Toolkit.Stats {
	public class Statistics {

		object _Sync = new Object();

		private static Statistics _Instance;
		public static Statistics Instance {
			[System.Diagnostics.DebuggerStepThrough]
			get { return _Instance; }
		}
		
		static Statistics() {
			SingletonRegistry.SetInstantiationState(MethodInfo.GetCurrentMethod().DeclaringType, InstantiationState.Instantiating);
			_Instance = new Statistics();
			SingletonRegistry.SetInstantiationState(MethodInfo.GetCurrentMethod().DeclaringType, InstantiationState.Instantiated);
		}

		string _Session = "";
		string _Marker = "";

		String _From = "";
		String _To = "";

		String _Path = "Stats.txt";

		StreamWriter _W = null;

		bool _Enabled = false;

		long _Time;
		long _Sum;
		int _N;

		private Statistics() {
			_W = File.AppendText(_Path);
			_W.AutoFlush = true;
			NewSession();
			SettingsManager.Instance.Register(this);
		}

		public void Log(string key, object val) {
			// The lock is taken again by the nested Log call below; the same thread may re-enter a
			// C# lock.
			lock (_Sync) {
				if (_Enabled && _W != null) {
					long t = DateTime.Now.Ticks;
					_W.WriteLine(_Session + '|' + t + '|' + key + '|' + val);
					if (key == _From) {
						_Time = t;
					} else if (key == _To && _Time != 0) {
						long d = t - _Time;
						// Ticks are converted to whole milliseconds with halves rounded up, e.g.
						// 25,000 ticks is 2.5 ms and becomes 3.
						long ms = Convert.ToInt64(Math.Round(d / (double)TimeSpan.TicksPerMillisecond, MidpointRounding.AwayFromZero));
						Log("  since:" + _From, ms);
						_Sum += ms;
						_N++;
					}
				}
			}
		}

		[Obfuscation(Feature = "renaming")]
		[Setting()]
		public bool Enabled {
			get { return _Enabled; }
			set {
				_Enabled = value; 
				lock (_Sync) {
					if (!_Enabled && _W != null) {
						_W.Flush();
					}
				}
			}
		}

		[Obfuscation(Feature = "renaming")]
		[Setting()]
		public string Session {
			get { return _Session; }
			set { _Session = value; }
		}

		[Obfuscation(Feature = "renaming")]
		[Setting()]
		public string Marker {
			get { return _Marker; }
			set {
				_Marker = value;
				Log("Marker", _Marker);
			}
		}

		[Obfuscation(Feature = "renaming")]
		[Setting()]
		public string TimeFrom {
			get { return _From; }
			set {
				lock (_Sync) {
					_From = value;
					// Clearing the start time keeps an end key from being measured against a start
					// logged under the previous key.
					_Time = 0;
					ResetAverage();
				}
			}
		}

		[Obfuscation(Feature = "renaming")]
		[Setting()]
		public string TimeTo {
			get { return _To; }
			set {
				lock (_Sync) {
					_To = value;
					ResetAverage();
				}
			}
		}

		[Obfuscation(Feature = "renaming")]
		[Setting()]
		public string Path {
			get { return _Path; }
			set {
				lock (_Sync) {
					// Logging is off while the writer is replaced; an empty path leaves no writer
					// and logging disabled.
					_Enabled = false;
					_Path = value;
					if (_W != null) {
						_W.Close();
						_W = null;
					}
					if (_Path != "") {
						_W = File.AppendText(_Path);
						_W.AutoFlush = true;
						_Enabled = true;
					}
				}
			}
		}

		[Obfuscation(Feature = "renaming")]
		[Setting()]
		public int Average {
			// Returns -1 with no samples; otherwise Convert.ToInt32 rounds halves to even, e.g. a
			// sum of 7 over 2 samples gives 3.5 and returns 4.
			get { if (_N == 0) return -1; return Convert.ToInt32((double)_Sum / _N); }
		}

		[Obfuscation(Feature = "renaming")]
		[Setting()]
		public int Samples {
			get { return _N; }
			// Only 0 resets the average; any other value is ignored.
			set { if (value == 0) ResetAverage(); }
		}

		private void ResetAverage() {
			_Sum = 0;
			_N = 0;
		}

		public void NewSession() {
			_Session = Guid.NewGuid().ToString("N").Substring(0, 3);
		}

		public override string ToString() {
			return "Stats";
		}
	}
}
