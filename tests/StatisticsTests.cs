/*
 * Exercises the Statistics and CPStatistics singletons by logging keys and reading back the
 * pipe-separated lines they append to their files. Each Statistics test first points the singleton
 * at a fresh temp file. CPStatistics tests take ChannelStats.txt's length before logging and read
 * only what is added after it. The checked fields are session, a positive number, key and value,
 * and timing lines carry a since: key with the measured delay.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Torrimex.Toolkit.Stats;
using Xunit;

namespace Tests {
	/// <summary>
	/// Both classes are process-wide singletons, so all their tests stay in this one class and run
	/// one at a time.
	/// </summary>
	public class StatisticsTests {

		static StatisticsTests() {
			// The test host does not load this assembly's .config by itself; CPStatistics reads it
			// once, when first touched.
			AppDomain.CurrentDomain.SetData("APP_CONFIG_FILE", typeof(StatisticsTests).Assembly.Location + ".config");
		}

		/// <summary>
		/// A GUID-named file keeps one test's lines out of another's reads of the shared singleton.
		/// </summary>
		static string LogToNewFile() {
			string path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".txt");
			Statistics.Instance.Path = path;
			return path;
		}

		[Fact]
		public void Log_WritesSessionTicksKeyValue_AndMarker() {
			Statistics stats = Statistics.Instance;
			string path = LogToNewFile();
			stats.Session = "abc";
			stats.Log("key", 42);
			stats.Marker = "here";
			stats.NewSession();
			stats.Log("next", 1);
			string[] lines = LinesAfter(path, 0);

			// The three lines are the first log, the marker line and the first line of the new
			// session.
			Assert.Equal(3, lines.Length);
			string[] first = lines[0].Split('|');
			Assert.Equal(new[] { "abc", "key", "42" }, new[] { first[0], first[2], first[3] });
			Assert.True(long.Parse(first[1]) > 0);
			Assert.EndsWith("|Marker|here", lines[1]);
			Assert.StartsWith(stats.Session + "|", lines[2]);
			Assert.NotEqual("abc", stats.Session);
		}

		[Fact]
		public void LoggingOff_WritesNothing_AndEmptyPathTurnsItOff() {
			Statistics stats = Statistics.Instance;
			string path = LogToNewFile();
			stats.Enabled = false;
			stats.Log("off", 1);
			stats.Enabled = true;
			stats.Log("on", 2);
			stats.Path = "";
			stats.Log("closed", 3);

			Assert.False(stats.Enabled);
			// Only "on" appears: the disabled call wrote nothing, and the empty Path both turned
			// Enabled off and kept "closed" out.
			Assert.Equal(new[] { "on" }, File.ReadAllLines(path).Select(l => l.Split('|')[2]));

			// A path change while another thread logs must not close the writer under it.
			Task logging = Task.Run(() => { for (int i = 0; i < 50000; i++) stats.Log("race", i); });
			while (!logging.IsCompleted) stats.Path = path;
			// Wait rethrows any exception from the logging task, so a write on a closed writer
			// fails the test here.
			logging.Wait();
		}

		[Fact]
		public void TimeTo_WritesSinceLine_AndCountsSample() {
			Statistics stats = Statistics.Instance;
			string path = LogToNewFile();
			stats.TimeFrom = "request";
			stats.TimeTo = "reply";
			// Average stays -1 while no sample is counted.
			Assert.Equal(-1, stats.Average);
			stats.Log("reply", 0);
			stats.Log("request", 1);
			Thread.Sleep(30);
			stats.Log("reply", 1);
			string[] lines = LinesAfter(path, 0);

			// The four lines are reply, request, reply, and the since line that follows the second
			// reply.
			Assert.Equal(4, lines.Length);
			string[] since = lines[3].Split('|');
			Assert.Equal("  since:request", since[2]);
			// The 30 ms sleep lands in the 30 to 10000 range, so Statistics logs its delay in
			// milliseconds.
			Assert.InRange(long.Parse(since[3]), 30, 10000);
			Assert.Equal(1, stats.Samples);
			Assert.Equal(long.Parse(since[3]), stats.Average);
		}

		[Fact]
		public void Average_StartsOver_OnSamplesZeroOrNewEndpoint() {
			Statistics stats = Statistics.Instance;
			LogToNewFile();
			stats.TimeFrom = "a";
			stats.TimeTo = "b";
			stats.Log("a", 1);
			stats.Log("b", 1);
			Assert.Equal(1, stats.Samples);
			// A nonzero assignment leaves Samples at 1; only 0 resets the count and Average.
			stats.Samples = 5;
			Assert.Equal(1, stats.Samples);
			stats.Samples = 0;
			Assert.Equal(-1, stats.Average);

			stats.Log("b", 1);
			stats.TimeFrom = "c";
			Assert.Equal(0, stats.Samples);
			Assert.Equal(-1, stats.Average);
			// An empty Path turns logging off, leaving later tests with nothing written until
			// LogToNewFile sets a path.
			stats.Path = "";
		}

		static string[] LinesAfter(string path, long length) {
			using (FileStream s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
				s.Seek(length, SeekOrigin.Begin);
				// FileShare.ReadWrite lets the file be read while another handle may still write
				// to it, and RemoveEmptyEntries drops the piece after the last newline.
				return new StreamReader(s).ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries);
			}
		}

		[Fact]
		public void Acknowledgement_LogsDelayInTicksSinceChange() {
			CPStatistics cp = CPStatistics.Instance;
			// ChannelStats.txt grows across tests, so only the bytes past this length are read.
			long length = new FileInfo("ChannelStats.txt").Length;
			cp.Log("ChannelValueAltered", "job3");
			Thread.Sleep(20);
			cp.Log("ChannelChangedEventArgsReceived", "job3");
			string[] lines = LinesAfter("ChannelStats.txt", length);

			// The change writes no line; only the acknowledgement does.
			Assert.Single(lines);
			string[] fields = lines[0].Split('|');
			Assert.Equal("  since:", fields[2]);
			// 20 ms is 200000 ticks at 10000 ticks per millisecond, so CPStatistics logs the delay
			// in ticks.
			Assert.InRange(long.Parse(fields[3]), 200000, 100000000);
		}

		[Fact]
		public void Acknowledgement_PairsOnceWithEarliestChange_AndNeedsAPendingOne() {
			CPStatistics cp = CPStatistics.Instance;
			long length = new FileInfo("ChannelStats.txt").Length;
			// An acknowledgement with no pending change writes nothing.
			cp.Log("ChannelChangedEventArgsReceived", "none");
			cp.Log("ChannelValueAltered", "twice");
			Thread.Sleep(50);
			cp.Log("ChannelValueAltered", "twice");
			cp.Log("ChannelChangedEventArgsReceived", "twice");
			cp.Log("ChannelChangedEventArgsReceived", "twice");
			cp.Log("ChannelChangedEventArgsReceived", "twice");
			string[] lines = LinesAfter("ChannelStats.txt", length);

			// The first acknowledgement pairs with the earliest change, at least 50 ms (500000
			// ticks) back. The second pairs with the later change, under 50 ms back. The third
			// finds no change left.
			Assert.Equal(2, lines.Length);
			Assert.InRange(long.Parse(lines[0].Split('|')[3]), 500000, 100000000);
			Assert.InRange(long.Parse(lines[1].Split('|')[3]), 0, 499999);

			// Two threads logging at once must each write whole lines.
			length = new FileInfo("ChannelStats.txt").Length;
			Action pairs = () => { for (int i = 0; i < 2000; i++) { cp.Log("ChannelValueAltered", i); cp.Log("ChannelChangedEventArgsReceived", i); } };
			Task.WaitAll(Task.Run(pairs), Task.Run(pairs));
			// Every line must hold a three-character first field, a number, the bare since: key
			// and a delay, so interleaved writes break the match.
			Assert.All(LinesAfter("ChannelStats.txt", length), l => Assert.Matches(@"^\w{3}\|\d+\|  since:\|\d+$", l));
		}
	}
}
