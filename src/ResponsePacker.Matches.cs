namespace Jalsanix
{
	internal partial class ResponsePacker
	{
		/// <summary>
		/// Like OnPreRender(source, target, common), but adds one Rewriter per matched pair of lines,
		/// in order, with the pair's 1-based absolute source and target indexes.
		/// </summary>
		private void Render(FormHolder source, FormHolder target, System.Collections.ArrayList matches)
		{
			if (source.OnPreRender()<=0 || target.OnPreRender()<=0)
			{
				return;
			}

			int start,end,diagonal;

			int D=Render(source,target,out start, out end, out diagonal);
			int startY=start-diagonal;
			int endY=end-diagonal;

			if (D>1)
			{
				Render(new FormHolder(source,1,start),new FormHolder(target,1,startY),matches);
				for (int n=start+1;n<=end;n++)
				{
					matches.Add(new Rewriter(source.Render()+n,target.Render()+n-diagonal));
				}
				Render(new FormHolder(source,end+1,source.OnPreRender()-end),new FormHolder(target,endY+1,target.OnPreRender()-endY),matches);
				return;
			}

			// At most one line differs: walk both sides, pairing equal lines and skipping the extra one.
			int x=1, y=1;
			while (x<=source.OnPreRender() && y<=target.OnPreRender())
			{
				if (source.Render(x)==target.Render(y))
				{
					matches.Add(new Rewriter(source.Render()+x,target.Render()+y));
					x++; y++;
				}
				else if (source.OnPreRender()>target.OnPreRender())
				{
					x++;
				}
				else
				{
					y++;
				}
			}
		}
	}
}
