/*
 * Holds the segment size cap and a comparer placing a CheckedPanel's startIndex or endIndex
 * against a span, as with offsets.
 */
using System.Collections;

namespace Jalsanix{
   internal partial class UncheckedPanel{

	/// <summary>
	/// UncheckedPanel's splitting constructor cuts a segment once it holds this many characters.
	/// </summary>
	public static int MaxAllowedBytes = 64;
	private class UpdateablePanel : IComparer{
		public UpdateablePanel(bool stopOnActive){
			this.stopOnActive = stopOnActive;
		}
		private bool stopOnActive;

		public int Compare(InternalPanel range, CheckedPanel x){
			int endOffset = range.start + range.length;
			return x.startIndex < range.start 
				? 1 : x.startIndex >= endOffset 
				? -1 : 0;
		}
		public int CompareEnd(InternalPanel range, CheckedPanel x){
			int endOffset = range.start + range.length;
			return x.endIndex < range.start
				? 1 : x.endIndex >= endOffset
				? -1 : 0;
		}

		/// <summary>
		/// The argument that is not a CheckedPanel is cast to InternalPanel, so either order works;
		/// stopOnActive true compares startIndex, false compares endIndex.
		/// </summary>
		public int Compare(object x, object y) {
			CheckedPanel cranel = x as CheckedPanel;
			if (stopOnActive){
				if (cranel == null)
					return Compare((InternalPanel)x, (CheckedPanel)y);
				return Compare((InternalPanel)y, cranel);
			}
			if (cranel == null)
				return CompareEnd((InternalPanel)x, (CheckedPanel)y);
			return CompareEnd((InternalPanel)y, cranel);
		}
	}
}
}
