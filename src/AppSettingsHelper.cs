using System;
using System.Configuration;

namespace Torrimex.Navsuite.Common {
	/// <summary>
	/// Reads the application settings from the app's .config file.
	/// </summary>
	public static class AppSettingsHelper {

		/// <summary>
		/// True only when the appSettings key ChannelPerformanceStatisticsEnabled is true.
		/// </summary>
		public static bool ChannelPerformanceStatisticsEnabled {
			get {
				bool enabled;
				return Boolean.TryParse(ConfigurationManager.AppSettings["ChannelPerformanceStatisticsEnabled"], out enabled) && enabled;
			}
		}
	}
}
