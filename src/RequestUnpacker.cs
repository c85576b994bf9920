/*
 * Stores integers under signed indexes by shifting each index by a fixed offset into one array.
 */
using System;

namespace Jalsanix{

	internal sealed class RequestUnpacker{
		private	int 	 offset;
		private	int[]	 values;
	public RequestUnpacker(int totalCount, int ajaxCount)
		{
			int diff = totalCount - ajaxCount;
			// For totalCount 5 and ajaxCount 3, offset is 10, giving 21 slots for indexes -10
			// through 10.
			offset= totalCount + ajaxCount + Math.Abs(diff);
			values	   = new int[2*offset + 1];
		}
		public int this[int index]
		{
			get{ return values[getIndex(index)];}
			set{ values[getIndex(index)] = value;}
		}
		private int getIndex(int index)
		{
			return index + offset;
		}
	}
}
