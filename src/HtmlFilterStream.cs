/*
 * Exposes a window of a shared int array as a 1-based sequence; nested windows share the same
 * array and only shift the offset.
 */
using System.Text;

namespace Jalsanix
{
	sealed class HtmlFilterStream
	{
		private int[] values;
		private int offset;
		private int length;

		public HtmlFilterStream(int[] values){
			this.values = values;
			offset = 0;
			length = this.values.Length;
		}

		public HtmlFilterStream(HtmlFilterStream source, int start, int length){
			values = source.values;
			// start is 1-based within the source window: source offset 0 with start 3 gives offset
			// 2, so this[1] reads values[2].
			offset = source.offset + start - 1;
			this.length = length;
		}

		public int Length{get{return length;}}

		public int this[int index]{get{return values[offset + index - 1];}}

		public int Offset{get{return offset;}}

		public override string ToString(){
			int count = Length;
			System.Text.StringBuilder stringBuilder =
			new System.Text.StringBuilder(3 * count);
			for(int i = 0;i < count;i++){
				stringBuilder.AppendFormat(Module.a("<head>", 14),
				values[offset + i]);
			}
			return stringBuilder.ToString();
		}
	}
}
