/*
 * Wraps an int array as a window with an offset and a length, read through one-based indices, so
 * sub-windows share the parent's array instead of copying it. OnPreRender returns the length,
 * Render() returns the offset, and ToString lists the window's values in hex.
 */
using System.Text;

namespace Jalsanix
{
	[System.Reflection.DefaultMemberAttribute("Item")]
	internal sealed class FormHolder
	{
		private int[] items;
		private int offset;
		private int length;

		public FormHolder(int[] values)
		{
			items=values;
			offset=0;
			length=items.Length;
		}
		
		/// <summary>
		/// start is one-based relative to the parent, so a start of 1 keeps the parent's offset.
		/// </summary>
		public FormHolder(FormHolder parent, int start,int count)
		{
			items=parent.items;
			offset=parent.offset+start-1;
			length=count;
		}

		public int OnPreRender()
		{
			return length;
		}

		public int Render(int index)
		{
			return items[offset+index-1];
		}

		public int Render()
		{
			return offset;
		}

		public override string ToString()
		{
			int count=OnPreRender();
			
			System.Text.StringBuilder text=new System.Text.StringBuilder(3*count);
			
			for (int x=0;x<count;x++)
			{
				text.AppendFormat("{0:x} ",items[offset+x]);
			}
			return text.ToString();
		}
	}
}
