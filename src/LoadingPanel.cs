/*
 * Splits a text into short line spans, hashes each span, and maps every panel's start and end
 * positions onto those lines. A span ends before the first character after line breaks, after
 * MaxLineLength characters, or at the next panel boundary from NextBoundary. FindLine then
 * binary-searches the spans by position. The hashes-only constructor leaves text and lines unset,
 * so FindLine and GetLine need the text constructor.
 */
using System;
using System.Collections;
using System.Text;
using System.Web;

namespace Jalsanix
{
	class LoadingPanel
	{
		/// <summary>
		/// The cap is checked before the current character is counted, so a span holds at most this
		/// many characters.
		/// </summary>
		public static int MaxLineLength = 64;

		private int[] hashes;
		private LineSpan[] lines;
		private int count;

		private StringBuilder text;

		private struct LineSpan
		{
			public int Start, Length;
		}

		/// <summary>
		/// Lets Array.BinarySearch match a position against spans: 0 when Start &lt;= position &lt;
		/// Start + Length, otherwise a sign that places the span after or before it. Compare
		/// accepts the two arguments in either order.
		/// </summary>
		private class LineComparer: IComparer
		{
			public LineComparer(){}

			public int CompareToPosition(LineSpan span, int position){
				int end = span.Start + span.Length;
				if(position < span.Start){
					return 1;
				}
				else if(position >= end){
					return -1;
				}
				else{
					return 0;
				}
			}

			public int Compare(object first, object second){
				if(first is LineSpan){
					return CompareToPosition((LineSpan)first, (int)second);
				}
				else{
					return CompareToPosition((LineSpan)second, (int)first);
				}
			}
		}

		/// <summary>
		/// Works like LineComparer, but tests the panel's GetTextWriterWrapper when byStart is set
		/// and its Instance otherwise.
		/// </summary>
		private class PanelComparer: IComparer
		{
			bool byStart;

			public PanelComparer(bool byStart){
				this.byStart = byStart;
			}

			public int CompareToStart(LineSpan span, UncheckedPanel panel){
				int end = span.Start + span.Length;
				if(panel.GetTextWriterWrapper < span.Start){
					return 1;
				}
				else if(panel.GetTextWriterWrapper >= end){
					return -1;
				}
				else{
					return 0;
				}
			}

			public int CompareToEnd(LineSpan span, UncheckedPanel panel){
				int end = span.Start + span.Length;
				if(panel.Instance < span.Start){
					return 1;
				}
				else if(panel.Instance >= end){
					return -1;
				}
				else{
					return 0;
				}
			}

			public int Compare(object first, object second){
				UncheckedPanel panel = first as UncheckedPanel;
				if(!this.byStart){
					if(panel == null){
						return this.CompareToEnd((LineSpan)first, (UncheckedPanel)second);
					}
					return this.CompareToEnd((LineSpan)second, panel);
				}
				else if(panel != null){
					return this.CompareToStart((LineSpan)second, panel);
				}
				else{
					return this.CompareToStart((LineSpan)first, (UncheckedPanel)second);
				}
			}
		}

		public LoadingPanel(int[] hashes){
			this.hashes = hashes;
			this.count = hashes.Length;
		}

		/// <summary>
		/// Returns the nearest position after position that is a panel's Instance or one past its
		/// GetTextWriterWrapper, or int.MaxValue if there is none. A panel whose Instance is not
		/// ahead is skipped entirely. Example: position 10, Instance 30 and GetTextWriterWrapper 12
		/// give boundary 13.
		/// </summary>
		static int NextBoundary(Hashtable panels, int position)
		{
			int bestDistance = int.MaxValue;
			int boundary = int.MaxValue;

			foreach(UncheckedPanel panel in panels.Values)
			{
				int distance = panel.Instance - position;
				if(distance <= 0)
				{
					continue;
				}
				if(distance < bestDistance)
				{
					bestDistance = distance;
					boundary = panel.Instance;
				}

				distance = panel.GetTextWriterWrapper + 1 - position;
				if(distance > 0 && distance < bestDistance)
				{
					bestDistance = distance;
					boundary = panel.GetTextWriterWrapper + 1;
				}
			}

			return boundary;
		}

		public LoadingPanel(StringBuilder text, Hashtable panels){
			this.text = text;
			ArrayList hashList = new ArrayList();
			ArrayList spanList = new ArrayList();

			int lineStart = 0;
			int position = 0;
			int lineLength = 0;
			// djb2-style hash seeded with 5381; each character multiplies it by 33 and then xors
			// in the character.
			int hash = 5381;
			bool lineEnded = false;
			bool sawLineBreak = false;
			int nextBoundary = NextBoundary(panels, 0);

			while(position < text.Length)
			{
				char c = text[position];
				if(c == '\r' || c == '\n')
				{
					sawLineBreak = true;
				}
				else if(sawLineBreak)
				{
					lineEnded = true;
				}

				// The break happens before the current character is hashed, so that character
				// opens the next span. For ab, a newline and cd, the first span is ab plus the
				// newline, and c starts the second.
				if(lineEnded || lineLength >= MaxLineLength || position >= nextBoundary)
				{
					LineSpan span = default(LineSpan);
					span.Start = lineStart;
					span.Length = position - lineStart;
					spanList.Add(span);
					hashList.Add(hash);
					count++;

					if(position >= nextBoundary)
					{
						nextBoundary = NextBoundary(panels, position);
					}

					lineStart = position;
					hash = 5381;
					lineEnded = false;
					sawLineBreak = false;
					lineLength = 0;
				}

				hash *= 33;
				hash ^= c;
				position++;
				lineLength++;
			}

			if(lineStart < position)
			{
				LineSpan lastSpan = default(LineSpan);
				lastSpan.Start = lineStart;
				lastSpan.Length = position - lineStart;
				spanList.Add(lastSpan);
				hashList.Add(hash);
				count++;
			}

			hashes = new int[count];
			hashList.CopyTo(hashes);
			lines = new LineSpan[count];
			spanList.CopyTo(lines);

			// ac is the line after the one holding GetTextWriterWrapper and ad is the line before
			// the one holding Instance, so the panel's inner lines are ac through ad. An empty
			// range throws.
			foreach(UncheckedPanel panel in panels.Values)
			{
				int line = this.FindLine(panel.GetTextWriterWrapper);
				panel.ac = line + 1;
				line = this.FindLine(panel.Instance);
				panel.ad = line - 1;
				if(panel.ac > panel.ad){
					throw new ApplicationException();
				}
			}
		}

		public int[] Hashes{get{return hashes;}}

		/// <summary>
		/// Returns the index of the span that contains position; when no span contains it,
		/// Array.BinarySearch returns a negative complement instead.
		/// </summary>
		public int FindLine(int position){
			int index = Array.BinarySearch(
			this.lines,position,new LineComparer());
			return index;
		}

		public string GetLine(int index){
			return this.text.ToString(
			this.lines[index].Start,this.lines[index].Length);
		}

		public int Count{get{return count;}}

		public IComparable GetHash(int index){return hashes[index];}
	}
}
