/*
 * Runs the Statistics singleton through three Request/Reply pairs and then CPStatistics through
 * three channel change and acknowledgement pairs. It then prints the average delay, the sample
 * count and the full paths of both log files.
 */
using System;
using System.IO;
using System.Threading;
using Torrimex.Toolkit.Stats;

namespace Example {
	/// <summary>
	/// Times a few request/reply pairs with Statistics and a few channel changes with CPStatistics.
	/// </summary>
	public static class Program {

		public static void Main() {
			Statistics stats = Statistics.Instance;
			stats.Path = "ExampleStats.txt";
			stats.TimeFrom = "Request";
			stats.TimeTo = "Reply";
			for (int i = 0; i < 3; i++) {
				stats.Log("Request", i);
				// The 20 ms pause gives each Request/Reply pair a measurable delay to average.
				Thread.Sleep(20);
				stats.Log("Reply", i);
			}
			stats.Marker = "done";
			stats.Enabled = false;
			Console.WriteLine("Average: " + stats.Average + " ms over " + stats.Samples + " samples");

			for (int i = 0; i < 3; i++) {
				CPStatistics.Instance.Log("ChannelValueAltered", i);
				Thread.Sleep(5);
				CPStatistics.Instance.Log("ChannelChangedEventArgsReceived", i);
			}
			Console.WriteLine("Statistics log: " + Path.GetFullPath(stats.Path));
			Console.WriteLine("CPStatistics log: " + Path.GetFullPath("ChannelStats.txt"));
		}
	}
}
