/*
 * Compares two int sequences with the greedy O(ND) difference algorithm, searching diagonals
 * forward from the start and backward from the end. EditDistance and EditDistanceFromEnd each run
 * one direction, while the middle-snake search alternates both so LongestCommonSubsequence can
 * recurse on the parts before and after each snake. GetChanges turns match points into Replace,
 * Delete and Insert runs. Both path stores are shared fields, so every search is seeded by
 * Render(source,target) before its diagonal steps.
 */
using System;
using System.Collections;

namespace Jalsanix
{
	internal partial class ResponsePacker
	{
		public ResponsePacker(int[] aSourceHash, int[] aTargethash)
		{
			RegisterAjaxUpdateScript=aSourceHash;
			SetFocus=aTargethash;

			int sourceLength=aSourceHash.Length;
			int targetLength=aTargethash.Length;
			
			forwardPath=new RequestUnpacker(sourceLength,targetLength);
			reversePath=new RequestUnpacker(sourceLength,targetLength);
		}

		/// <summary>
		/// The list handed to Render(source,target,matches) is then read as Rewriter match points
		/// by the overload that builds the cache.
		/// </summary>
		public RequestCache GetChanges()
		{
			System.Collections.ArrayList matches=new System.Collections.ArrayList();

			FormHolder source=new FormHolder(RegisterAjaxUpdateScript);
			FormHolder target=new FormHolder(SetFocus);

			Render(source,target,matches);

			RequestCache cache=Render(source.OnPreRender(),target.OnPreRender(),matches);
			return cache;
		}

		public int[] LongestCommonSubsequence()
		{
			System.Collections.ArrayList common=new System.Collections.ArrayList();
			OnPreRender(new FormHolder(RegisterAjaxUpdateScript),new FormHolder(SetFocus),common);
			
			return (int[])common.ToArray(typeof(int));
		}

		private int[] RegisterAjaxUpdateScript;

		private int[] SetFocus;

		private RequestUnpacker forwardPath;
		private RequestUnpacker reversePath;
		
		/// <summary>
		/// Each edit is one deletion or insertion, so D = N+M-2·LCS; two 3-element inputs at
		/// distance 2 share (6-2)/2 = 2 elements.
		/// </summary>
		public int CommonLength()
		{
			return (RegisterAjaxUpdateScript.Length+SetFocus.Length-EditDistance())/2;
		}

		/// <summary>
		/// Twice the common length over the total length, so that example gives 4/6 ≈ 0.67; two
		/// empty inputs count as identical.
		/// </summary>
		public double Similarity()
		{
			if (RegisterAjaxUpdateScript.Length+SetFocus.Length==0)
			{
				return 1.0;
			}
			return 2.0*CommonLength()/(RegisterAjaxUpdateScript.Length+SetFocus.Length);
		}

		public int EditDistance()
		{
			FormHolder source=new FormHolder(RegisterAjaxUpdateScript);
			FormHolder target=new FormHolder(SetFocus);

			// If either side is empty, the distance is the other side's length, or 0 when both are
			// empty.
			if(!Render(source,target))
			{
				if (RegisterAjaxUpdateScript.Length!=0)
				{
					return RegisterAjaxUpdateScript.Length;
				}
				return SetFocus.Length;
			}
			
			int L=RegisterAjaxUpdateScript.Length,H=SetFocus.Length,D=0,C,j,J;
			
			// For each D, diagonals j run from -D to D in steps of 2, and the first whose furthest
			// point reaches (L,H) gives the distance.
			while (D<=L+H)
			{
				j=-D;
				while (j<=D)
				{
					C=Render(source,target,D,j);
					J=C-j;

					if (C>=L && J>=H)
					{
						return D;
					}
					j+=2;
				}
				D++;
			}
			
			return -1;
		}

		public int EditDistanceFromEnd()
		{
			FormHolder source=new FormHolder(RegisterAjaxUpdateScript);
			FormHolder target=new FormHolder(SetFocus);

			if(!Render(source,target))
			{
				if (RegisterAjaxUpdateScript.Length!=0)
				{
					return RegisterAjaxUpdateScript.Length;
				}
				return SetFocus.Length;
			}
			
			// S centres the diagonals on the end corner's diagonal L-H, and the search stops on
			// reaching (0,0).
			int L=RegisterAjaxUpdateScript.Length,H=SetFocus.Length,S=L-H,D=0,C,j,J;
			
			while (D<=L+H)
			{
				j=-D;
				while (j<=D)
				{
					C=Render(source,target,D,j,S);
					J=C-(j+S);

					if (C<=0 && J<=0)
					{
						return D;
					}
					j+=2;
				}
				D++;
			}
			
			return -1;
		}

		/// <summary>
		/// Seeds the forward store so that diagonal 0 starts at x=0, and the reverse store so that
		/// diagonal L-H starts at x=N.
		/// </summary>
		private bool Render(FormHolder source, FormHolder target)
		{
			if(source.OnPreRender()>0 && target.OnPreRender()>0)
			{
				forwardPath[1]=0;

				int sourceLength=source.OnPreRender();
				int targetLength=target.OnPreRender();
				int delta=sourceLength-targetLength;
				
				reversePath[delta+1]=sourceLength+1;
		
				return true;
			}
			else
			{
				return false;
			}
		}

		private int Render(FormHolder source, FormHolder target, int D, int k)
		{
			RequestUnpacker path=forwardPath;
			int x=0, y=0;

			// Steps down from diagonal k+1 when that point is further or k is the lowest diagonal;
			// otherwise it steps right from k-1. It then follows equal elements, where x+1 is the
			// next unmatched one-based position.
			if (k==-D || (k!=D && path[k-1] < path[k+1]))
			{
				x=path[k+1];
			}
			else 
			{
				x=path[k-1]+1;
			}
			y=x-k;

			while (x<source.OnPreRender() && y<target.OnPreRender() && source.Render(x+1)==target.Render(y+1))
			{
				x++; y++;
			}
			
			path[k]=x;
			return x;
		}

		private int Render(FormHolder source, FormHolder target, int D, int k, int delta)
		{
			RequestUnpacker path=reversePath;
			int diagonal=k+delta;
			int x=0, y=0;

			// Mirrors the forward choice: it steps from diagonal+1 with x-1 or from diagonal-1
			// keeping x, then slides back over equal elements toward (0,0).
			if (k==-D || (k!=D && path[diagonal+1] <= path[diagonal-1]))
			{
				x=path[diagonal+1]-1;
			}
			else 
			{
				x=path[diagonal-1];
			}
			y=x-diagonal;
			
			while (x>0 && y>0 && source.Render(x)==target.Render(y))
			{
				x--;y--;
			}
			
			path[diagonal]=x;
			return x;
		}

		private int Render(FormHolder source, FormHolder target, out int start, out int end, out int diagonal)
		{
			Render(source,target);

			start=-1;
			end=-1;
			diagonal=0;
			
			int L=source.OnPreRender()-target.OnPreRender();
			// J, which is ceil((N+M)/2), bounds the number of rounds before the two searches must
			// overlap.
			int J=(int)Math.Ceiling((source.OnPreRender()+target.OnPreRender())/2.0);
			
			int C=0,j,y;
			
			while (C<=J)
			{
				for (j=-C;j<=C;j+=2)
				{
					Render(source,target,C,j);

					// With an odd delta, overlap is checked after forward steps, giving distance
					// 2C-1; the snake ends at the forward point and is traced back to find its
					// start.
					if (L%2!=0 && j>=L-(C-1) && j<=L+(C-1) && forwardPath[j]>=reversePath[j])
					{
						diagonal=j;
						end=forwardPath[j];
						start=end;
						y=start-diagonal;

						while (start>0 && y>0 && source.Render(start)==target.Render(y))
						{
							start--; y--;
						}
						return C*2-1;
					}
				}

				for (j=-C;j<=C;j+=2)
				{
					Render(source,target,C,j,L);

					// With an even delta, overlap is checked after reverse steps, giving distance
					// 2C; the snake starts at the reverse point and is traced forward to its end.
					if (L%2==0 && j+L>=-C && j+L<=C && reversePath[j+L]<=forwardPath[j+L])
					{
						diagonal=j+L;
						start=reversePath[diagonal];
						end=start;
						y=end-diagonal;

						while (end<source.OnPreRender() && y<target.OnPreRender() && source.Render(end+1)==target.Render(y+1))
						{
							end++; y++;
						}
						return C*2;
					}
				}

				C++;
			}
					
			return -1;
		}
		
		private void OnPreRender(FormHolder source,FormHolder target, System.Collections.ArrayList common)
		{
			if (source.OnPreRender()<=0 || target.OnPreRender()<=0)
			{
				return;
			}
			
			int start,end,diagonal;
		
			int D=Render(source,target,out start, out end, out diagonal);
			int startY=start-diagonal;
			int endY=end-diagonal;

			// Recurses before and after the middle snake and adds the snake's elements in between,
			// so the output stays in order.
			if (D>1)
			{
				OnPreRender(new FormHolder(source,1,start),new FormHolder(target,1,startY),common);
				for (int n=start+1;n<=end;n++)
				{
					common.Add(source.Render(n));
				}
				OnPreRender(new FormHolder(source,end+1,source.OnPreRender()-end),new FormHolder(target,endY+1,target.OnPreRender()-endY),common);
			}
			else if (target.OnPreRender()<=source.OnPreRender())
			{
				int c=1;
				while (c<=target.OnPreRender())
				{
					common.Add(target.Render(c));
					c++;
				}
			}
			else
			{
				int c=1;
				while (c<=source.OnPreRender())
				{
					common.Add(source.Render(c));
					c++;
				}
			}
		}

		private RequestCache Render(int sourceLength, int targetLength, System.Collections.ArrayList matches)
		{
			RequestCache cache=new RequestCache();
			
			int x=1;
			int y=1;
			
			// This sentinel past both ends lets the last pass emit trailing differences; it is
			// appended to the caller's list.
			matches.Add(new Rewriter(sourceLength+1,targetLength+1));
			
			foreach (Rewriter t in matches)
			{
				int C=t.RegisterAjaxUpdateScript;
				int Nc=t.SetFocus;

				// Between matches, paired elements become a Replace and the surplus a Delete or
				// Insert at zero-based positions: from x=1, y=1 to a match at (3,5), this gives
				// Replace(0,0,2), then Insert(2,2,2).
				if (x<C && y<Nc)
				{
					int I=Math.Min(C-x,Nc-y);
					
					cache.Add(new RequestParser(ResponseMode.Replace,x-1,y-1,I));
					
					x+=I;
					y+=I;
				}

				if (x<C)
				{
					cache.Add(new RequestParser(ResponseMode.Delete,x-1,y-1,C-x));
				}

				if (y<Nc)
				{
					cache.Add(new RequestParser(ResponseMode.Insert,x-1,y-1,Nc-y));
				}

				x=C+1;
				y=Nc+1;
			}

			return cache;
		}
	}

	/// <summary>
	/// Pairs the one-based source and target positions of a matched element, as read by the
	/// cache-building Render.
	/// </summary>
	internal class Rewriter
	{
		public int RegisterAjaxUpdateScript;
		public int SetFocus;
		
		public Rewriter(int sourceIndex, int targetIndex)
		{
			RegisterAjaxUpdateScript=sourceIndex;
			SetFocus=targetIndex;
		}
	}
}
