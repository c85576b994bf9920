/*
 * Checks the internal pieces the line diff rests on: the edit script from ResponsePacker, line
 * cutting in UncheckedPanel, the private GetInflatedBytes of Processor, and region marking in the
 * nested StringBuilder.InternalPanel. The last two are reached by reflection. Each character or
 * small int stands for one line.
 */
using System;
using System.Linq;
using System.Reflection;
using Xunit;

namespace Jalsanix.Tests
{
	using System.Collections;

	/// <summary>
	/// The rules the line diff rests on, on the internal classes.
	/// </summary>
	public class RuleTests
	{
		// The edit script as text: D(elete), I(nsert) or R(eplace), then old index, new index, length.
		private static string Script(string source, string target)
		{
			RequestCache changes = new ResponsePacker(source.Select(c => (int)c).ToArray(), target.Select(c => (int)c).ToArray()).GetChanges();
			return string.Join(" ", changes.Cast<RequestParser>().Select(change =>
				"DIR"[(int)change.ResponseMode - 1] + "" + change.Index + "," + change.Shift + "," + change.Length));
		}

		[Theory]
		[InlineData("abc", "abxc", "I2,2,1")]
		[InlineData("abxc", "abc", "D2,2,1")]
		[InlineData("abxc", "abyc", "R2,2,1")]
		[InlineData("", "ab", "I0,0,2")]
		[InlineData("ab", "", "D0,0,2")]
		[InlineData("abc", "abc", "")]
		public void EditScriptNamesEachChange(string source, string target, string script)
		{
			Assert.Equal(script, Script(source, target));
		}

		[Fact]
		public void EditScriptTurnsTheOldLinesIntoTheNewKeepingALongestCommonPart()
		{
			// With the seed fixed at 7, the 500 runs repeat alike. Lists of 0 to 12 values drawn
			// from 0 to 2 produce many equal lines and many ties.
			Random random = new Random(7);
			for (int run = 0; run < 500; run++)
			{
				int[] source = Enumerable.Range(0, random.Next(13)).Select(i => random.Next(3)).ToArray();
				int[] target = Enumerable.Range(0, random.Next(13)).Select(i => random.Next(3)).ToArray();
				System.Collections.Generic.List<int> result = new System.Collections.Generic.List<int>();
				int position = 0, kept = 0;
				// Replays the script on source: unchanged lines before each change are copied and
				// counted in kept, and Insert or Replace adds its new lines. Position skips the
				// old lines that were deleted or replaced, and stays put for an insert. Kept must
				// equal the longest common subsequence.
				foreach (RequestParser change in new ResponsePacker(source, target).GetChanges())
				{
					kept += change.Index - position;
					result.AddRange(source.Skip(position).Take(change.Index - position));
					if (change.ResponseMode != ResponseMode.Delete)
						result.AddRange(target.Skip(change.Shift).Take(change.Length));
					position = change.Index + (change.ResponseMode == ResponseMode.Insert ? 0 : change.Length);
				}
				kept += source.Length - position;
				result.AddRange(source.Skip(position));
				Assert.Equal(target, result);
				Assert.Equal(CommonLength(source, target), kept);
			}
		}

		private static int CommonLength(int[] a, int[] b)
		{
			// length[i, j] is the longest common subsequence of a from i and b from j, filled from
			// the end. For a = {0,1} and b = {1}, length[1,0] = 1 and length[0,0] = max(1, 0) = 1.
			int[,] length = new int[a.Length + 1, b.Length + 1];
			for (int i = a.Length - 1; i >= 0; i--)
				for (int j = b.Length - 1; j >= 0; j--)
					length[i, j] = a[i] == b[j] ? length[i + 1, j + 1] + 1 : Math.Max(length[i + 1, j], length[i, j + 1]);
			return length[0, 0];
		}

		[Fact]
		public void LinesAreCutAfterLineBreaksAt64CharsAndAtPanelBorders()
		{
			string body = "<p>\n<div id=\"P\">\nline\n</div>\n" + new string('x', 70);
			// The borders are character offsets: the '>' of the opening tag and the start of the
			// closing tag. After cutting, the panel's begin and end hold line indexes.
			CheckedPanel panel = new CheckedPanel("P", 1, true, LoadingType.None, body.IndexOf("\">") + 1, body.IndexOf("</div>"));
			UncheckedPanel map = new UncheckedPanel(new System.Text.StringBuilder(body), new Hashtable { { "P", panel } });

			string[] lines = Enumerable.Range(0, map.PanelCount).Select(map.GetPanelByIndex).ToArray();
			Assert.Equal(new[] { "<p>\n", "<div id=\"P\">", "\nline\n", "</div>\n", new string('x', 64), new string('x', 6) }, lines);
			Assert.Equal(2, panel.begin);
			Assert.Equal(2, panel.end);

			body = "<div id=\"Q\">x</div>";
			panel = new CheckedPanel("Q", 1, true, LoadingType.None, body.IndexOf("\">") + 1, body.IndexOf("</div>"));
			map = new UncheckedPanel(new System.Text.StringBuilder(body), new Hashtable { { "Q", panel } });
			Assert.Equal("x", map.GetPanelByIndex(panel.begin));
			Assert.Equal(panel.begin, panel.end);
		}

		// A stream that hands its data out in short reads, as the Stream contract allows.
		private sealed class ShortReads : System.IO.MemoryStream
		{
			public ShortReads(byte[] data) : base(data) { }

			public override int Read(byte[] buffer, int offset, int count)
			{
				// At most 1000 bytes come per call, so the 40000 bytes take at least 40 reads; a
				// reader that stopped after one read would get only 1000.
				return base.Read(buffer, offset, Math.Min(count, 1000));
			}
		}

		[Fact]
		public void InflatedViewStateIsReadToTheEndOfItsStream()
		{
			byte[] data = Enumerable.Range(0, 40000).Select(i => (byte)i).ToArray();
			object[] arguments = { new ShortReads(data), null, 0 };
			// Invoke copies the out or ref values back into the arguments array, so slots 1 and 2
			// hold the bytes and the count after the call.
			typeof(Processor).GetMethod("GetInflatedBytes", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, arguments);
			Assert.Equal(data, (byte[])arguments[1]);
			Assert.Equal(data.Length, (int)arguments[2]);
		}

		// Regions of the stored page: the page 0..20, A 4..12 and B 6..8 inside A.
		private static readonly FormParser[] Regions =
		{
			new FormParser("#page", 0, 20, false), new FormParser("A", 4, 12, false), new FormParser("B", 6, 8, false)
		};

		// Runs changes (old position and count; count 0 inserts) through StringBuilder.InternalPanel as the
		// diff does, and names the regions it then gives.
		private static string Marked(string panels, bool changed, params int[] changes)
		{
			Type type = typeof(StringBuilder).GetNestedType("InternalPanel", BindingFlags.NonPublic);
			object cursor = Activator.CreateInstance(type, new object[] { Regions });
			for (int i = 0; i < changes.Length; i += 2)
			{
				// Moves the cursor from its current Position to the change's old position, then
				// inserts for count 0 and replaces otherwise.
				type.GetMethod("Skip").Invoke(cursor, new object[] { changes[i] - (int)type.GetProperty("Position").GetValue(cursor) });
				type.GetMethod(changes[i + 1] == 0 ? "Insert" : "Replace").Invoke(cursor, new object[] { changes[i + 1] });
			}
			Hashtable existing = new Hashtable();
			foreach (string key in panels.Split(' '))
				existing[key] = key;
			FormParser[] regions = (FormParser[])type.GetMethod("MarkedRegions", new[] { typeof(Hashtable), typeof(bool) }).Invoke(cursor, new object[] { existing, changed });
			return string.Join(" ", regions.Select(region => region.id));
		}

		[Theory]
		[InlineData("#page A B", false, new[] { 7, 1 }, "B")]
		[InlineData("#page A B", false, new[] { 5, 1, 7, 1 }, "A")]
		[InlineData("#page A B", false, new[] { 7, 1, 15, 2 }, "#page")]
		[InlineData("#page A", false, new[] { 7, 1 }, "A")]
		[InlineData("#page A B", false, new[] { 9, 0 }, "B")]
		[InlineData("#page A B", true, new[] { 7, 1 }, "#page")]
		public void ChangesMarkTheInnermostRegionThatStillHasItsPanel(string panels, bool changed, int[] changes, string marked)
		{
			Assert.Equal(marked, Marked(panels, changed, changes));
		}
	}
}
