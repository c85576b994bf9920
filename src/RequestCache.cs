using System.Collections;

namespace Jalsanix{
	internal class RequestCache : ReadOnlyCollectionBase
	{
		///<summary>
		///Add a new RequestParser to 'this'
		///(internal method) 
		///</summary>
		internal int Add(RequestParser toAdd)
		{
			switch(toAdd.ResponseMode)
			{
				// Replace parts count twice their length in the total.
				case ResponseMode.Replace: totalLength += 2 * toAdd.Length; break;
				default:totalLength += toAdd.Length;break;
			}
			return InnerList.Add(toAdd);
		}
		public RequestParser this[int index]
		{
			get{ return ((RequestParser)InnerList[index]);}
			set{ InnerList[index] = value;}
		}
/// <summary>
/// Returns the summed weighted length, not the number of items.
/// </summary>
public int ElementsCount
{
	get 
	{ return totalLength; }
}
		private int totalLength = 0;
	}
}
