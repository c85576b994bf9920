using System.Web;
using System.Web.UI;

namespace Jalsanix
{
	internal class CheckedPanel
	{
		public string an;
		public int RegisterAjaxUpdateScript;
		public bool ao;
		public bool SetFocus;
		public LoadingType ap;
		public int aq;
		public int ar;
		public int GetTextWriterWrapper;
		public int Instance;
		
		public CheckedPanel(string id, int value, bool flag, LoadingType loadingType, int position) : this(id,value,flag,loadingType,position,position)
		{
		}
		
		public CheckedPanel(string id, int value, bool flag, LoadingType loadingType, int startPosition, int endPosition)
		{
			an=id;
			ao=flag;
			ap=loadingType;
			GetTextWriterWrapper=startPosition;
			Instance=endPosition;
			
			RegisterAjaxUpdateScript=value;

			SetFocus=false;
		}

		public void Render(int position, int count)
		{
			int limit=position + count;

			if (GetTextWriterWrapper >= limit)
			{
				GetTextWriterWrapper-=count;
			}
			if (Instance >= limit)
			{
				Instance-=count;
			}
		}
		
		public void OnPreRender(int position, int count)
		{
			if (Instance >= position)
			{
				Instance+=count;
			}
					 
			if (GetTextWriterWrapper >= position)
			{
				GetTextWriterWrapper+=count;
			}
		}
	}
}
