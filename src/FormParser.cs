using System;

namespace Jalsanix
{
	[Serializable]
	internal class FormParser
	{
		public string al;
		public int am;
		public int OnPreRender;
		public bool RegisterAjaxUpdateScript;
		
		public FormParser()
		{
		}

		public FormParser(string id, int first, int second, bool flag)
		{
			al=id;
			am=first;
			OnPreRender=second;
			RegisterAjaxUpdateScript=flag;
		}

		public static FormParser Render(CheckedPanel panel)
		{
			FormParser result=new FormParser();
			result.al=panel.an;
			result.am=panel.aq;
			result.OnPreRender=panel.ar;
			result.RegisterAjaxUpdateScript=panel.SetFocus;
			return result;
		}
	}
}
