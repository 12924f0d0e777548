using System;
using System.Collections.Generic;

namespace Torrimex.Toolkit.SettingsPanel {
	/// <summary>
	/// Marks a property that a registered object offers as a setting.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property)]
	public class SettingAttribute : Attribute {
	}

	/// <summary>
	/// Keeps the objects that offer settings.
	/// </summary>
	public class SettingsManager {

		object _Sync = new Object();

		private static SettingsManager _Instance = new SettingsManager();
		public static SettingsManager Instance {
			[System.Diagnostics.DebuggerStepThrough]
			get { return _Instance; }
		}

		List<object> _Registered = new List<object>();

		private SettingsManager() {
		}

		public void Register(object obj) {
			lock (_Sync) {
				_Registered.Add(obj);
			}
		}
	}
}
