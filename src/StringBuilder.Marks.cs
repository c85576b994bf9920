using System;

namespace Jalsanix
{
	internal partial class StringBuilder
	{
		private partial class InternalPanel
		{
			private LoadingPanel stored = null;
			private System.Collections.Hashtable storedKeys = null;

			/// <summary>
			/// The stored regions, searched with LoadingPanel.FindInnermost; storedKeys holds every
			/// region's key, so that a search through it leaves none out.
			/// </summary>
			private LoadingPanel Stored
			{
				get
				{
					if( stored == null )
					{
						stored = new LoadingPanel( 0, null, null, null, null );
						stored.Regions = regions;
						storedKeys = new System.Collections.Hashtable();
						foreach( FormParser region in regions )
						{
							storedKeys[ region.id ] = region;
						}
					}
					return stored;
				}
			}

			/// <summary>
			/// Marks the innermost stored region that holds old lines position..position+count-1 (for an
			/// insert, count 0, the region around the gap before position).
			/// </summary>
			public StringBuilder.UpdateablePanel Mark( int position, int count )
			{
				FormParser region = Stored.FindInnermost( position, position + count - 1, storedKeys );
				if( region == null )
				{
					return UpdateablePanel.RegisterAjaxUpdateScript;
				}
				regionOffsets[ Array.IndexOf( regions, region ) ]++;
				return UpdateablePanel.SetFocus;
			}

			/// <summary>
			/// Returns the marked regions, each lifted to the innermost region whose panel is still in
			/// panels, leaving out any nested in another; when changed, the page region alone.
			/// </summary>
			public FormParser[] MarkedRegions( System.Collections.Hashtable panels, bool changed )
			{
				System.Collections.ArrayList marked = new System.Collections.ArrayList();
				for( int i = 0; i < regions.Length; i++ )
				{
					if( changed ? regions[ i ].id != PageKey : regionOffsets[ i ] == 0 )
					{
						continue;
					}
					FormParser region = Stored.FindInnermost( regions[ i ].begin, regions[ i ].end, panels );
					if( region != null && !marked.Contains( region ) )
					{
						marked.Add( region );
					}
				}
				for( int i = marked.Count - 1; i >= 0; i-- )
				{
					FormParser inner = (FormParser)marked[ i ];
					for( int j = 0; j < marked.Count; j++ )
					{
						FormParser outer = (FormParser)marked[ j ];
						if( j != i && outer.begin <= inner.begin && inner.end <= outer.end
							&& ( j < i || outer.begin < inner.begin || inner.end < outer.end ) )
						{
							marked.RemoveAt( i );
							break;
						}
					}
				}
				return (FormParser[])marked.ToArray( typeof( FormParser ) );
			}
		}
	}
}
