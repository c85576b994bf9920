/*
 * Holds a panel's id, depth, flags, loading type and a start/end index range, and shifts that
 * range as text is removed from or inserted into the surrounding content.
 */
using System.Web;
using System.Web.UI;

namespace Jalsanix
{
	internal class CheckedPanel
	{
		public string id;
		public int depth;
		public bool updateable;
		public bool sent;
		public LoadingType loadingType;
		public int begin;
		public int end;
		public int startIndex;
		public int endIndex;
		
		public CheckedPanel(string id, int depth, bool updateable, LoadingType loadingType, int position) : this(id,depth,updateable,loadingType,position,position)
		{
		}
		
		public CheckedPanel(string id, int depth, bool updateable, LoadingType loadingType, int startPosition, int endPosition)
		{
			this.id=id;
			this.updateable=updateable;
			this.loadingType=loadingType;
			startIndex=startPosition;
			endIndex=endPosition;
			
			this.depth=depth;

			sent=false;
		}

		/// <summary>
		/// Indices at or past the end of the removed span move back by count, while an index inside
		/// the span stays where it is.
		/// </summary>
		public void OnRemove(int position, int count)
		{
			int limit=position + count;

			if (startIndex >= limit)
			{
				startIndex-=count;
			}
			if (endIndex >= limit)
			{
				endIndex-=count;
			}
		}
		
		/// <summary>
		/// Indices at or after position move forward, so inserting 3 items at 15 turns the range
		/// 10..20 into 10..23.
		/// </summary>
		public void OnInsert(int position, int count)
		{
			if (endIndex >= position)
			{
				endIndex+=count;
			}
					 
			if (startIndex >= position)
			{
				startIndex+=count;
			}
		}
	}
}
