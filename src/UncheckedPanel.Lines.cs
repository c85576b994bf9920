/*
 * Places a character offset against a span covering start up to start+length, so a binary search
 * over sorted spans finds the span containing it.
 */
using System.Collections;

namespace Jalsanix{
   internal partial class UncheckedPanel{
	private struct InternalPanel{
        public int start, length;
	}

	private class LoadingPanel: IComparer{
		public int Compare(InternalPanel range, int offset){
			int endOffset = range.start + range.length;
			return offset < range.start
				? 1 : offset >= endOffset
				? -1 : 0;
		}
		public int Compare(object x, object y) {
			// Takes the span and the offset in either argument order.
			return x is InternalPanel
				? Compare( (InternalPanel)x, (int)y )
				: Compare( (InternalPanel)y, (int)x );
		}
	}
}
}
