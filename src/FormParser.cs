/*
 * Serializable snapshot of a panel's id, begin, end and sent values; FromPanel copies exactly
 * those four from a CheckedPanel and leaves out its depth, flags and start/end indices.
 */
using System;

namespace Jalsanix
{
	[Serializable]
	internal class FormParser
	{
		public string id;
		public int begin;
		public int end;
		public bool sent;
		
		public FormParser()
		{
		}

		public FormParser(string id, int begin, int end, bool sent)
		{
			this.id=id;
			this.begin=begin;
			this.end=end;
			this.sent=sent;
		}

		public static FormParser FromPanel(CheckedPanel panel)
		{
			FormParser result=new FormParser();
			result.id=panel.id;
			result.begin=panel.begin;
			result.end=panel.end;
			result.sent=panel.sent;
			return result;
		}
	}
}
