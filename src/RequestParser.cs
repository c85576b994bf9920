/*
 * Holds one immutable request part: a ResponseMode together with its index, shift and length, and
 * RequestCache reads the mode and length when totalling parts.
 */
using System;

namespace Jalsanix{
	internal class RequestParser
	{
		public ResponseMode ResponseMode{ get{ return mode; } }
		public int Index{ get{ return index; } }
		public int Shift{ get{ return shift; } }
		public int Length{ get { return length; } }
		/// <summary>
		/// Position returns the same field as Index, and Offset returns the same as Shift.
		/// </summary>
		public int Position{ get{ return index; } }
		public int Offset{ get{ return shift; } }
		private ResponseMode mode;
		private int index;
		private int shift;
		private int length;
public RequestParser(ResponseMode mode,
				int index,
				int shift,
				int length)
		{
			this.mode = mode;
			this.index = index;
			this.shift = shift;
			this.length = length;
		}
	}
}
