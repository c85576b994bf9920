/*
 * Renders an ASP.NET page into an in-memory buffer, records the character range of each id-bearing
 * div panel as it is written, and on later requests sends only the parts of the page map that
 * changed since the snapshot stored for the client's previous state id. AttachTo reads the
 * incoming state id, issues a new one and installs RenderPage as the page's render delegate.
 * RenderPage renders into `output`, aligns panel bounds, and either writes the buffer as is or
 * hands it to BuildResponse, optionally gzip-compressed. BuildResponse strips hidden values and
 * head content, builds the current map, and then either stores it and returns the full page or
 * diffs it against the stored map through ResponsePacker and the InternalPanel cursor. Per-request
 * data lives in instance fields, while snapshots sit in a static cache slotted by state id modulo
 * CacheSlotCount, so requests share and can overwrite slots.
 */
using System;
using System.Globalization;
using System.Web;
using System.Web.UI;
using ICSharpCode.SharpZipLib.GZip;

namespace Jalsanix
{
	internal partial class StringBuilder
	{
		/// <summary>
		/// Marker that starts the registered client script block; BuildResponse swaps every
		/// occurrence of it for the BuildClientScript output, so the page must not contain this
		/// text anywhere else.
		/// </summary>
		private static readonly string ScriptPlaceholder;
		// Neutral keys of the page and body panels (README, "Hidden strings"); no element id can take them.
		private const string PageKey = "#page", BodyKey = "#body";
		/// <summary>
		/// The header, title and removable-tag patterns are used only by ExtractHeadContent, and
		/// only when ProcessHeadElements is on.
		/// </summary>
		private static readonly System.Text.RegularExpressions.Regex HeaderRegex;
		private static readonly System.Text.RegularExpressions.Regex TitleRegex;
		private static readonly System.Text.RegularExpressions.Regex RemovableTagRegex;
		/// <summary>
		/// Remembers the newest session tick value set in ReadStateId; BuildResponse checks it and
		/// answers with a short reply instead of a diff when the request's session value is not the
		/// latest.
		/// </summary>
		private static readonly Regex sessionGuard;
		private static readonly StringFormParser formParser;
		/// <summary>
		/// Static and volatile, so one value is shared by every request; each first request
		/// overwrites it with that client's address.
		/// </summary>
		private static volatile string lastClientAddress;
		/// <summary>
		/// Static snapshot store shared by all instances; LoadingPanel.Store and Load key it by
		/// slot, so one slot holds only the most recently stored state that maps to it.
		/// </summary>
		private static readonly Html32TextWriter stateCache;

		/// <summary>
		/// Source of every setting read by the properties below and the target of the script and
		/// render calls.
		/// </summary>
		private Processor processor;
		/// <summary>
		/// Buffer the page is rendered into; once rendering is done, every edit must go through
		/// InsertSubstring or RemoveSubstring so panel indexes shift with the text.
		/// </summary>
		private System.Text.StringBuilder output;
		/// <summary>
		/// Both are created by CollectPanelsAndFields under BodyKey and PageKey; the body panel
		/// stays null when the body start pattern does not match.
		/// </summary>
		private CheckedPanel bodyPanel;
		private CheckedPanel pagePanel;
		private string loadingTypesSummary = null;
		/// <summary>
		/// Panels keyed by element id; Hashtable.Add throws on a duplicate id, and enumeration
		/// order is not insertion order.
		/// </summary>
		private System.Collections.Hashtable panels = new System.Collections.Hashtable();
		/// <summary>
		/// Nesting level of open tags written through RenderBeginTag and RenderEndTag; currentPanel
		/// is the deepest panel still open and currentPanelDepth its level, or int.MinValue when
		/// none is open.
		/// </summary>
		private int depth = 0;
		private int currentPanelDepth = int.MinValue;
		private CheckedPanel currentPanel = null;
		/// <summary>
		/// Hidden field values cut out of the buffer, keyed by field name and sent back as separate
		/// lines.
		/// </summary>
		private System.Collections.Hashtable hiddenValues = new System.Collections.Hashtable();
		/// <summary>
		/// previousStateId comes from the request and is zero when none was parsed; stateId is the
		/// new id issued in AttachTo.
		/// </summary>
		private ulong previousStateId = 0;
		private ulong stateId = 0;
		/// <summary>
		/// Cleared only when a previous state id parses; while true, BuildResponse sends the full
		/// page.
		/// </summary>
		private bool isFirstRequest = true;
		/// <summary>
		/// Set to false when the page writer is of an unrecognised type, which forces a full
		/// response.
		/// </summary>
		private bool canRenderPartially = true;
		/// <summary>
		/// Stays null until ReadStateId runs; it is left empty afterwards so later calls return at
		/// once.
		/// </summary>
		private string stateIdText = null;

		static StringBuilder()
		{
			ScriptPlaceholder = "<!--Jalsanix.ScriptPlaceholder-->";
			HeaderRegex = new System.Text.RegularExpressions.Regex( "", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Multiline | System.Text.RegularExpressions.RegexOptions.Singleline );
			TitleRegex = new System.Text.RegularExpressions.Regex( "", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Multiline | System.Text.RegularExpressions.RegexOptions.Singleline );
			RemovableTagRegex = new System.Text.RegularExpressions.Regex( "", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Multiline | System.Text.RegularExpressions.RegexOptions.Singleline );
			sessionGuard = new Regex();
			formParser = new StringFormParser();
			lastClientAddress = null;
			stateCache = new Html32TextWriter();
		}

		/// <summary>
		/// Holds the processor only; the output buffer is created later in RenderPage.
		/// </summary>
		internal StringBuilder( Processor processor )
		{
			this.processor = processor;
		}

		/// <summary>
		/// Registers the core script block once per page, keyed by CoreScriptPath, with
		/// ScriptPlaceholder at its start so BuildResponse can put the generated script there.
		/// </summary>
		private static void RegisterClientScript( Page page )
		{
			if( page == null )
			{
				return;
			}
			if( page.IsClientScriptBlockRegistered( ArrayList.CoreScriptPath ) )
			{
				return;
			}
			page.RegisterClientScriptBlock( ArrayList.CoreScriptPath, ScriptPlaceholder + string.Format( CultureInfo.InvariantCulture, "", ArrayList.CoreScriptPath ) );
		}

		/// <summary>
		/// Three quarters of the session timeout in milliseconds, e.g. a 20-minute timeout gives
		/// 20*60*1000 = 1,200,000, then *3/4 = 900,000 ms; the multiplication runs before the
		/// division.
		/// </summary>
		private static int GetRefreshInterval( Page page )
		{
			return page.Session.Timeout * 60 * 1000 * 3 / 4;
		}

		/// <summary>
		/// Builds the client script from ten format arguments in a fixed order, then adds either no
		/// panel list (map null) or one quoted, comma-terminated entry per map panel.
		/// </summary>
		private string BuildClientScript( UncheckedPanel map, int refreshInterval )
		{
			System.Text.StringBuilder script = new System.Text.StringBuilder();
			script.Append( "" );
			// The format string refers to these slots by index, so moving an argument changes what
			// the script receives.
			object[] args = new object[ 10 ];
			args[ 0 ] = PartialUpdatesEnabled ? "" : "";
			args[ 1 ] = TimeoutSeconds * 1000;
			args[ 2 ] = MessageText.Replace( "\0", "\0" );
			args[ 3 ] = AlternateMode ? "" : "";
			args[ 4 ] = refreshInterval;
			args[ 5 ] = (int)SessionExpiration;
			args[ 6 ] = GetClientPrefix();
			args[ 7 ] = LoadingTypesSummary;
			args[ 8 ] = GetFallbackSetting();
			// The new id from AttachTo; the client sends it back, and ReadStateId reads it on the
			// next request.
			args[ 9 ] = stateId;
			script.AppendFormat( CultureInfo.InvariantCulture, "", args );
			script.Append( "" );
			if( map == null )
			{
				script.Append( "" );
			}
			else
			{
				script.Append( "" );
				// Each panel is written through Match.Render between double quotes and is followed
				// by a comma, the last one included.
				for( int i = 0; i < map.PanelCount; i++ )
				{
					script.Append( '"' );
					Match.Render( script, map.GetPanelByIndex( i ) );
					script.Append( '"' );
					script.Append( ',' );
				}
				script.Append( "" );
			}
			script.Append( "" );
			return script.ToString();
		}

		/// <summary>
		/// Used as the modulus in CreateStateId, Store and Load, so the setting must be greater
		/// than zero.
		/// </summary>
		private uint CacheSlotCount
		{
			get { return (uint)(int)processor.GetSetting( Processor.InternalPanel.HistoryDepth ); }
		}

		/// <summary>
		/// Each setting is unboxed straight to its type, so a value of another type throws
		/// InvalidCastException.
		/// </summary>
		private bool PartialUpdatesEnabled
		{
			get { return (bool)processor.GetSetting( Processor.InternalPanel.JalsanixEnabled ); }
		}

		private bool SendPageMap
		{
			get { return (bool)processor.GetSetting( Processor.InternalPanel.PreloadAjaxContent ); }
		}

		private bool SkipMatchLengths
		{
			get { return (bool)processor.GetSetting( Processor.InternalPanel.IgnoreScriptChanges ); }
		}

		private int TimeoutSeconds
		{
			get { return (int)processor.GetSetting( Processor.InternalPanel.FallBackTimeout ); }
		}

		/// <summary>
		/// A missing message becomes an empty string before it is formatted into the script.
		/// </summary>
		private string MessageText
		{
			get
			{
				string text = (string)processor.GetSetting( Processor.InternalPanel.FallBackTimeoutMessage );
				if( text == null )
				{
					return string.Empty;
				}
				return text;
			}
		}

		private bool AlternateMode
		{
			get { return (bool)processor.GetSetting( Processor.InternalPanel.DisableFormWhilePostBack ); }
		}

		private SessionExpirationHandling SessionExpiration
		{
			get { return (SessionExpirationHandling)processor.GetSetting( Processor.InternalPanel.SessionExpirationHandling ); }
		}

		private bool ProcessHeadElements
		{
			get { return (bool)processor.GetSetting( Processor.InternalPanel.HandlePageTransition ); }
		}

		private bool IsHighlightEnabled()
		{
			return (bool)processor.GetSetting( Processor.InternalPanel.ShowAdvisor );
		}

		private bool IsCompressionEnabled()
		{
			return (bool)processor.GetSetting( Processor.InternalPanel.ResponseCompression );
		}

		/// <summary>
		/// Reads the processor's setFocus field, with null mapped to an empty string.
		/// </summary>
		private string GetClientPrefix()
		{
			string prefix = processor.setFocus;
			if( prefix == null )
			{
				return string.Empty;
			}
			return prefix;
		}

		private int GetFallbackSetting()
		{
			return (int)processor.GetSetting( Processor.InternalPanel.TimerInterval );
		}

		/// <summary>
		/// Built once from the panels present at the first read and then cached, so panels added
		/// later are not reflected. Static panels add '-' plus the id, TrackMouse '*', ParentPanel
		/// '+', and other types add nothing. Panels a (Static) and b (TrackMouse) give "-a *b" or
		/// "*b -a", depending on Hashtable order.
		/// </summary>
		private string LoadingTypesSummary
		{
			get
			{
				if( loadingTypesSummary == null )
				{
					string summary = "";
					foreach( CheckedPanel panel in panels.Values )
					{
						switch( panel.loadingType )
						{
							case LoadingType.Static:
								summary = summary + '-' + panel.id + ' ';
								break;
							case LoadingType.TrackMouse:
								summary = summary + '*' + panel.id + ' ';
								break;
							case LoadingType.ParentPanel:
								summary = summary + '+' + panel.id + ' ';
								break;
						}
					}
					loadingTypesSummary = summary.Trim();
				}
				return loadingTypesSummary;
			}
		}

		/// <summary>
		/// Notifies the processor, then collects panels and hidden fields (which removes value text
		/// from the buffer), then strips head content if enabled; all of this must happen before
		/// BuildResponse builds a map from the buffer.
		/// </summary>
		private void PrepareMarkup()
		{
			processor.OnBeforeAnalyze( (string)null );
			CollectPanelsAndFields();
			if( ProcessHeadElements )
			{
				ExtractHeadContent();
			}
		}

		/// <summary>
		/// Inserts text right after the first occurrence of a marker; it goes through
		/// InsertSubstring so panel indexes move with it, and does nothing when the marker is
		/// absent.
		/// </summary>
		private void InsertAfterMarker()
		{
			string text = output.ToString();
			int index = text.IndexOf( "" );
			if( index >= 0 )
			{
				this.InsertSubstring( index + "".Length, "" );
			}
		}

		internal string Content
		{
			get { return output.ToString(); }
		}

		/// <summary>
		/// Edits the buffer and then tells every panel, so stored offsets keep pointing at the same
		/// markup.
		/// </summary>
		public void RemoveSubstring( int start, int length )
		{
			output.Remove( start, length );
			foreach( CheckedPanel panel in panels.Values )
			{
				panel.OnRemove( start, length );
			}
		}

		/// <summary>
		/// Same pattern as RemoveSubstring: the buffer changes first, then each panel is told the
		/// position and length.
		/// </summary>
		public void InsertSubstring( int index, string text )
		{
			output.Insert( index, text );
			foreach( CheckedPanel panel in panels.Values )
			{
				panel.OnInsert( index, text.Length );
			}
		}

		/// <summary>
		/// Moves each panel's start back to the nearest '&gt;' and its end forward to the nearest
		/// '&lt;', so the panel content lies between its opening and closing tags; both characters
		/// must exist within the buffer.
		/// </summary>
		internal void AlignPanelBounds()
		{
			foreach( CheckedPanel panel in panels.Values )
			{
				int pos = panel.startIndex;
				while( output[ pos ] != '>' )
				{
					pos--;
				}
				panel.startIndex = pos;
				pos = panel.endIndex;
				while( output[ pos ] != '<' )
				{
					pos++;
				}
				panel.endIndex = pos;
			}
		}

		/// <summary>
		/// Sets sent on every panel whose begin..end map range lies inside outer's, outer included;
		/// this uses map indexes, not character offsets.
		/// </summary>
		private void MarkNestedPanels( CheckedPanel outer )
		{
			foreach( CheckedPanel panel in panels.Values )
			{
				if( outer.begin > panel.begin )
				{
					continue;
				}
				if( panel.end > outer.end )
				{
					continue;
				}
				panel.sent = true;
			}
		}

		/// <summary>
		/// Writes the opening tag with style attributes for non-default loading types. Only an
		/// id-bearing div written while the buffer exists gets a CheckedPanel, which starts at the
		/// last character written so far, leaves its end unset until RenderEndTag, and becomes the
		/// current panel.
		/// </summary>
		public void RenderBeginTag( LicenseManager writer, string id, HtmlTextWriterTag tag, bool flag, LoadingType loadingType )
		{
			if( loadingType != default( LoadingType ) )
			{
				writer.AddStyleAttribute( "", "" );
			}
			if( loadingType == LoadingType.TrackMouse )
			{
				writer.AddStyleAttribute( "", "" );
			}
			writer.Render( tag );
			depth++;
			if( id == null || output == null || tag != HtmlTextWriterTag.Div )
			{
				return;
			}
			CheckedPanel panel = new CheckedPanel( id, depth, flag, loadingType, output.Length - 1, int.MinValue );
			panels.Add( id, panel );
			currentPanel = panel;
			currentPanelDepth = depth;
		}

		/// <summary>
		/// When the closing tag belongs to the current panel, records its end before the tag is
		/// written and negates its depth to mark it closed. It then makes the deepest still-open
		/// panel (positive depth, highest level) current. The depth counter drops after the tag is
		/// written.
		/// </summary>
		public void RenderEndTag( LicenseManager writer )
		{
			bool highlight = false;
			if( currentPanel != null && currentPanelDepth == depth && output != null )
			{
				currentPanel.endIndex = output.Length;
				currentPanel.depth = -currentPanel.depth;
				currentPanelDepth = int.MinValue;
				currentPanel = null;
				highlight = IsHighlightEnabled();
				foreach( CheckedPanel panel in panels.Values )
				{
					// Closed panels have negative depth and are skipped; because currentPanelDepth
					// rises as matches are found, the loop ends on the deepest open panel.
					if( panel == null || panel.depth < 0 || panel.depth <= currentPanelDepth )
					{
						continue;
					}
					currentPanel = panel;
					currentPanelDepth = currentPanel.depth;
				}
			}
			writer.Render();
			depth--;
			if( highlight && Content.EndsWith( "" ) )
			{
				processor.Render( "", "", "", "", "" );
			}
		}

		/// <summary>
		/// Adds a page panel over the whole buffer and, if the body start matches, a body panel
		/// from the last character of that match to the body end match. It then cuts hidden field
		/// values out of the buffer into hiddenValues, so a changed hidden value does not alter the
		/// page map.
		/// </summary>
		private void CollectPanelsAndFields()
		{
			pagePanel = new CheckedPanel( PageKey, int.MinValue, true, LoadingType.None, 0 );
			pagePanel.endIndex = output.Length - 1;
			panels.Add( PageKey, pagePanel );
			string text = output.ToString();
			System.Text.RegularExpressions.Match match = Match.BodyStart.Match( text );
			if( match.Success )
			{
				bodyPanel = new CheckedPanel( BodyKey, int.MinValue, true, LoadingType.None, match.Index + match.Length - 1 );
				panels.Add( BodyKey, bodyPanel );
				match = Match.BodyEnd.Match( text );
				bodyPanel.endIndex = match.Index;
			}
			System.Text.RegularExpressions.MatchCollection matches = Match.GetTextWriterWrapper.Matches( text );
			// Matches are walked from last to first so that cutting a value does not shift the
			// indexes of matches not yet handled.
			for( int i = matches.Count - 1; i >= 0; i-- )
			{
				System.Text.RegularExpressions.Match field = matches[ i ];
				if( !field.Success )
				{
					continue;
				}
				System.Text.RegularExpressions.Group typeGroup = field.Groups[ "" ];
				if( string.Compare( typeGroup.Value, "", true, CultureInfo.InvariantCulture ) != 0 )
				{
					continue;
				}
				System.Text.RegularExpressions.Group nameGroup = field.Groups[ "" ];
				System.Text.RegularExpressions.Group idGroup = field.Groups[ "" ];
				System.Text.RegularExpressions.Group valueGroup = field.Groups[ "" ];
				string name = null;
				// The name group wins over the id group; a field with neither is skipped.
				if( nameGroup != null && nameGroup.Value != null && nameGroup.Value != string.Empty )
				{
					name = nameGroup.Value;
				}
				else if( idGroup != null && idGroup.Value != null && idGroup.Value != string.Empty )
				{
					name = idGroup.Value;
				}
				if( name == null )
				{
					continue;
				}
				string value = "";
				if( valueGroup != null && valueGroup.Value != null && valueGroup.Value != string.Empty )
				{
					value = valueGroup.Value;
					this.RemoveSubstring( valueGroup.Index, valueGroup.Length );
				}
				// With backward iteration, when two fields share a name, the one nearer the top of
				// the page is written last and its value is kept.
				hiddenValues[ name ] = value;
			}
		}

		/// <summary>
		/// Runs three passes, and each re-reads the buffer because the previous pass removed text.
		/// The header group is cut out, trimmed, decoded and registered as an update script.
		/// Matching tags are removed from last to first. The title text is cleaned, cut out and
		/// registered as a script.
		/// </summary>
		private void ExtractHeadContent()
		{
			string text = output.ToString();
			System.Text.RegularExpressions.Match match = HeaderRegex.Match( text );
			if( match != null && match.Success )
			{
				System.Text.RegularExpressions.Group group = match.Groups[ "" ];
				if( group != null && group.Success )
				{
					string value = group.Value;
					this.RemoveSubstring( group.Index, group.Length );
					// Cuts the segment from the found marker up to the next '&', searched from a
					// fixed offset past the marker; with no '&' it cuts to the end and also takes
					// the character before the marker when there is one.
					int start = value.IndexOf( "" );
					if( start >= 0 )
					{
						int end = value.IndexOf( '&', start + 14 );
						if( end < 0 )
						{
							end = value.Length;
							if( start > 0 )
							{
								start--;
							}
						}
						value = value.Remove( start, end - start );
					}
					processor.RegisterAjaxUpdateScript( "", string.Format( CultureInfo.InvariantCulture, "", HttpUtility.HtmlDecode( value ).Replace( "", "" ) ) );
				}
			}

			text = output.ToString();
			System.Text.RegularExpressions.MatchCollection matches = RemovableTagRegex.Matches( text );
			for( int i = matches.Count - 1; i >= 0; i-- )
			{
				match = matches[ i ];
				if( match != null && match.Success )
				{
					this.RemoveSubstring( match.Index, match.Length );
				}
			}

			text = output.ToString();
			match = TitleRegex.Match( text );
			if( match == null || !match.Success )
			{
				return;
			}
			System.Text.RegularExpressions.Group titleGroup = match.Groups[ "" ];
			if( titleGroup == null || !titleGroup.Success )
			{
				return;
			}
			string title = titleGroup.Value;
			title = title.Replace( "", "" );
			title = title.Replace( "", "" );
			title = title.Trim();
			this.RemoveSubstring( titleGroup.Index, titleGroup.Length );
			// Single quotes become '`', so no single quote from the title reaches the formatted
			// script.
			processor.RegisterAjaxUpdateScript( "", string.Format( CultureInfo.InvariantCulture, "", title.Replace( '\'', '`' ) ) );
		}

		/// <summary>
		/// Returns an empty array when SkipMatchLengths is on; otherwise, for each Match.Instance
		/// match, it sums the map values from the entry holding its start to the entry holding its
		/// end. If FindPanel gives 3 and 5 and the values there are 10, 20 and 30, it records 60.
		/// The result feeds LoadingPanel.HasChanged.
		/// </summary>
		private int[] MeasureMatches( System.Text.StringBuilder text, UncheckedPanel map )
		{
			if( SkipMatchLengths )
			{
				return new int[0];
			}
			System.Collections.ArrayList lengths = new System.Collections.ArrayList();
			string content = text.ToString();
			System.Text.RegularExpressions.MatchCollection matches = Match.Instance.Matches( content );
			foreach( System.Text.RegularExpressions.Match match in matches )
			{
				int first = map.FindPanel( match.Index );
				int last = map.FindPanel( match.Index + match.Length );
				int length = 0;
				for( int i = first; i <= last; i++ )
				{
					length += map.OffsetsArray[ i ];
				}
				lengths.Add( length );
			}
			return (int[])lengths.ToArray( typeof( int ) );
		}

		/// <summary>
		/// ReadStateId must run before CreateStateId, because the new id is chosen to avoid the
		/// previous id's cache slot; the new id is sent in a hidden field, and rendering is
		/// redirected to RenderPage.
		/// </summary>
		public void AttachTo( Page page )
		{
			RegisterClientScript( page );
			ReadStateId( page );
			stateId = StringBuilder.LoadingPanel.CreateStateId( previousStateId, CacheSlotCount );
			page.RegisterHiddenField( "", this.stateId.ToString( CultureInfo.InvariantCulture ) );
			((Control)page).SetRenderMethodDelegate( new RenderMethod( this.RenderPage ) );
		}

		/// <summary>
		/// Finish writes the gzip trailer before ToArray, so the bytes are complete while the
		/// streams are still open; the 32 KB capacity only sets the starting size.
		/// </summary>
		internal static byte[] Compress( byte[] data )
		{
			byte[] compressed = null;
			using ( System.IO.MemoryStream buffer = new System.IO.MemoryStream( 1024 * 32 ) )
			{
				using( GZipOutputStream gzip = new GZipOutputStream( buffer ) )
				{
					gzip.Write( data, 0, data.Length );
					gzip.Finish();
					compressed = buffer.ToArray();
				}
			}
			return compressed;
		}

		/// <summary>
		/// The writer is chosen by exact type: plain HtmlTextWriter and Html32TextWriter get this
		/// file's wrapper writers bound to this instance, and any other type gets a standard writer
		/// and turns off partial rendering.
		/// </summary>
		private void RenderPage( HtmlTextWriter writer, Control control )
		{
			HtmlTextWriter pageWriter = null;
			Page page = (Page)control;

			this.output = new System.Text.StringBuilder();

			using( System.IO.StringWriter str = new System.IO.StringWriter( output, CultureInfo.InvariantCulture ) )
			{
				Type writerType = writer.GetType();
				if( writerType == typeof( HtmlTextWriter ) )
				{
					pageWriter = new DESCryptoServiceProvider( str, this );
				}
				else if( writerType == typeof( System.Web.UI.Html32TextWriter ) )
				{
					pageWriter = new LicenseException( str, this );
				}
				else
				{
					canRenderPartially = false;
					pageWriter = Page.CreateHtmlTextWriterFromType( str, writerType );
				}
				// The delegate is cleared first; otherwise rendering the page would call
				// RenderPage again.
				page.SetRenderMethodDelegate( null );
				page.RenderControl( pageWriter );
			}

			// Must run before any buffer edit, since it relies on the raw tag characters around
			// each panel.
			AlignPanelBounds();
			Hashtable.ScanAnchors( page, processor );

			// For redirects the raw rendered markup is written with no script substitution or
			// state storage.
			bool redirected = HttpContext.Current.Response.StatusCode == 301 || HttpContext.Current.Response.StatusCode == 302;
			if( redirected )
			{
				writer.Write( output.ToString() );
				return;
			}

			bool compress = false;
			// Compression needs both the request header containing "true" and the compression
			// setting.
			string header = HttpContext.Current.Request.Headers.Get( "DoubleScriptFilesChecked" );
			if( header != null && header.IndexOf( "true" ) >= 0 )
			{
				compress = IsCompressionEnabled();
			}

			System.Text.StringBuilder response = BuildResponse( page );
			if( !compress )
			{
				writer.Write( response.ToString() );
				return;
			}

			// The compressed path writes bytes straight to the response and calls Response.End,
			// which stops the request, so the passed writer is never used here.
			byte[] data = System.Text.Encoding.UTF8.GetBytes( response.ToString() );
			byte[] se = StringBuilder.Compress( data );
			HttpContext.Current.Response.ContentType = "application/x-gzip-script, text/javascript";
			HttpContext.Current.Response.Charset = "UTF-8";
			HttpContext.Current.Response.AddHeader( "X-Jalsanix", "V2" );
			HttpContext.Current.Response.BinaryWrite( se );
			HttpContext.Current.Response.End();
		}

		/// <summary>
		/// Runs once per instance. It takes the id from HttpContext.Items first, then from the form
		/// on postback (or for one HTTP method), or for another method from a header, the query
		/// string and then a cookie. A value that fails to parse, including a negative one, which
		/// overflows ulong, leaves isFirstRequest true and previousStateId zero.
		/// </summary>
		private void ReadStateId( Page page )
		{
			if( this.stateIdText != null )
			{
				return;
			}
			bool fromGetRequest = false;
			this.stateIdText = HttpContext.Current.Items[ "" ] as string;
			if( this.stateIdText == null || this.stateIdText == string.Empty )
			{
				if( page.IsPostBack || HttpContext.Current.Request.HttpMethod == "" )
				{
					this.stateIdText = page.Request.Form[ "" ];
				}
				else if( HttpContext.Current.Request.HttpMethod == "" )
				{
					this.stateIdText = HttpContext.Current.Request.Headers[ "" ];
					if( this.stateIdText == null || this.stateIdText == string.Empty )
					{
						this.stateIdText = HttpContext.Current.Request.QueryString[ "" ];
					}
					if( this.stateIdText == null || this.stateIdText == string.Empty )
					{
						HttpCookie cookie = HttpContext.Current.Request.Cookies[ "" ];
						if( cookie != null )
						{
							this.stateIdText = cookie.Value;
						}
					}
					fromGetRequest = true;
				}
			}

			if( this.stateIdText != null && this.stateIdText != string.Empty )
			{
				try
				{
					this.previousStateId = ulong.Parse( this.stateIdText, NumberStyles.Integer, CultureInfo.InvariantCulture );
					this.isFirstRequest = false;
				}
				catch( Exception )
				{
				}
			}

			// No-cache headers are sent only when the id came through the header, query or cookie
			// branch and parsed.
			if( fromGetRequest && !this.isFirstRequest )
			{
				WriteNoCacheHeaders();
			}

			// The tick value is stored once per session and registered with sessionGuard;
			// BuildResponse later checks that the session's value is still the latest.
			if( HttpContext.Current.Session[ "" ] == null )
			{
				long ticks = DateTime.Now.Ticks;
				HttpContext.Current.Session[ "" ] = ticks;
				sessionGuard.Set( ticks, HttpContext.Current.Session.SessionID );
			}
			// Empty rather than null, so the guard at the top returns on any later call.
			this.stateIdText = string.Empty;
		}

		/// <summary>
		/// Appends four fixed response headers; the first is formatted from a random number and the
		/// current ticks.
		/// </summary>
		private static void WriteNoCacheHeaders()
		{
			Random random = new Random();
			HttpContext.Current.Response.AppendHeader( "", string.Format( CultureInfo.InvariantCulture, "", random.Next( 1111111, 9999999 ), DateTime.Now.Ticks ) );
			HttpContext.Current.Response.AppendHeader( "", "" );
			HttpContext.Current.Response.AppendHeader( "", "" );
			HttpContext.Current.Response.AppendHeader( "", "" );
		}

		/// <summary>
		/// Builds the text sent to the client: the full page on a first request or when partial
		/// updates are off, otherwise a diff of map entries plus update commands, hidden values,
		/// scripts and the new state id.
		/// </summary>
		private System.Text.StringBuilder BuildResponse( Page page )
		{
			// Without partial updates the placeholder gets a script without a page map, and no
			// snapshot is stored.
			if( !PartialUpdatesEnabled || !canRenderPartially )
			{
				output.Replace( ScriptPlaceholder, BuildClientScript( null, GetRefreshInterval( page ) ) );
				return output;
			}

			InsertAfterMarker();
			int[] matchLengths;

			// The full page is copied before PrepareMarkup strips hidden values and head content;
			// the copy goes to the client, while the stripped buffer feeds the map stored for the
			// next request. The page panel spans map entries 0 to PanelCount-1.
			if( isFirstRequest )
			{
				lastClientAddress = HttpContext.Current.Request.UserHostAddress;
				System.Text.StringBuilder fullPage = new System.Text.StringBuilder( output.ToString() );
				PrepareMarkup();
				UncheckedPanel pageMap = new UncheckedPanel( output, panels );
				pagePanel.begin = 0;
				pagePanel.end = pageMap.PanelCount - 1;
				matchLengths = MeasureMatches( output, pageMap );
				string script;
				// With SendPageMap every panel inside the page panel, which is all of them, is
				// marked sent before Store records the panels, and the map is embedded in the
				// script.
				if( SendPageMap )
				{
					MarkNestedPanels( pagePanel );
					script = BuildClientScript( pageMap, GetRefreshInterval( page ) );
				}
				else
				{
					script = BuildClientScript( null, GetRefreshInterval( page ) );
				}
				StringBuilder.LoadingPanel.Store( page, CacheSlotCount, stateId, pageMap, matchLengths, panels.Values, LoadingTypesSummary );
				fullPage.Replace( ScriptPlaceholder, script );
				return fullPage;
			}

			// Later requests prepare the buffer the same way and load the snapshot for the
			// previous id; an empty or reused slot yields a snapshot with an empty map and null
			// Regions, which is replaced by one unsent page region.
			PrepareMarkup();
			UncheckedPanel currentMap = new UncheckedPanel( output, panels );
			pagePanel.begin = 0;
			pagePanel.end = currentMap.PanelCount - 1;
			matchLengths = MeasureMatches( output, currentMap );
			StringBuilder.LoadingPanel state = StringBuilder.LoadingPanel.Load( page, previousStateId, CacheSlotCount );
			if( state.Regions == null )
			{
				state.Regions = new FormParser[] { new FormParser( PageKey, 0, 0, false ) };
			}
			// Copies each stored region's sent flag onto the current panel with the same id.
			state.ApplyTo( panels );
			UncheckedPanel previousMap = new UncheckedPanel( state.ContentMap );

			// A request whose session tick value is no longer the latest gets a short fixed reply,
			// and no diff or new snapshot is made.
			if( !sessionGuard.IsLatest( (long)HttpContext.Current.Session[ "" ], HttpContext.Current.Session.SessionID ) )
			{
				output.Length = 0;
				output.Append( "" );
				output.Append( "" );
				output.Append( "" );
				output.Append( "" );
				output.Append( "" );
				return output;
			}

			// Diffs the stored map values against the current ones; each change has an old-map
			// Index, a Length and a mode.
			ResponsePacker packer = new ResponsePacker( previousMap.OffsetsArray, currentMap.OffsetsArray );
			RequestCache changes = packer.GetChanges();
			// The cursor counts old-map entries: Skip and Delete/Replace move it forward, and
			// Insert leaves it in place because inserted entries take no room in the old map.
			StringBuilder.InternalPanel cursor = new StringBuilder.InternalPanel( state.Regions );
			foreach( RequestParser change in changes )
			{
				if( change.Index > cursor.Position )
				{
					cursor.Skip( change.Index - cursor.Position );
				}
				switch( change.ResponseMode )
				{
					case ResponseMode.Delete:
						cursor.Delete( change.Length );
						break;
					case ResponseMode.Insert:
						cursor.Insert( change.Length );
						break;
					case ResponseMode.Replace:
						cursor.Replace( change.Length );
						break;
				}
			}

			// The regions to resend, given whether the match lengths differ from the snapshot.
			FormParser[] regions = cursor.MarkedRegions( panels, state.HasChanged( matchLengths ) );
			// Swaps until regions are in ascending begin order, which the single forward pass
			// below relies on.
			for( int i = 0; i < regions.Length; i++ )
			{
				for( int j = i + 1; j < regions.Length; j++ )
				{
					if( regions[ i ].begin > regions[ j ].begin )
					{
						FormParser swap = regions[ i ];
						regions[ i ] = regions[ j ];
						regions[ j ] = swap;
					}
				}
			}

			System.Text.StringBuilder result = new System.Text.StringBuilder();
			result.Append( "" );
			result.AppendFormat( "", previousMap.OffsetsArray.Length, currentMap.OffsetsArray.Length );
			// When highlighting, picks the updateable region with the largest end minus begin;
			// with a strict comparison, a tie keeps the earlier region.
			bool highlight = IsHighlightEnabled();
			FormParser highlightRegion = null;
			if( highlight )
			{
				int largest = int.MinValue;
				foreach( FormParser region in regions )
				{
					CheckedPanel panel = (CheckedPanel)panels[ region.id ];
					if( panel == null || !panel.updateable )
					{
						continue;
					}
					int size = region.end - region.begin;
					if( size > largest )
					{
						largest = size;
						highlightRegion = region;
					}
				}
				if( highlightRegion != null )
				{
					string name = highlightRegion.id;
					if( name == "" )
					{
						name = "";
					}
					else if( name == "" )
					{
						name = "";
					}
					result.AppendFormat( "", name );
				}
			}

			// oldPos indexes the stored map and newPos the current map; changeIndex persists
			// across regions, so each change is consumed once, in order.
			int oldPos = 0;
			int newPos = 0;
			int changeIndex = 0;
			for( int regionIndex = 0; regionIndex < regions.Length; regionIndex++ )
			{
				FormParser region = regions[ regionIndex ];
				CheckedPanel panel = (CheckedPanel)panels[ region.id ];
				MarkNestedPanels( panel );
				bool isHighlighted = highlight && object.ReferenceEquals( highlightRegion, region );

				// An unsent region is written whole: the old entries before it are copied, then
				// every current entry of its panel is sent. Example: oldPos 0, begin 4, panel 4..6
				// copies old 0..3, sends three entries, and leaves newPos at 7 and oldPos at
				// region.end+1.
				if( !region.sent )
				{
					if( oldPos < region.begin )
					{
						newPos += region.begin - oldPos;
						result.AppendFormat( "", oldPos, region.begin - 1 );
						oldPos = region.begin;
					}
					int start = newPos;
					for( int i = panel.begin; i <= panel.end; i++ )
					{
						result.Append( "" );
						Match.Render( result, currentMap.GetPanelByIndex( i ) );
						result.Append( '\n' );
						newPos++;
					}
					oldPos = region.end + 1;
					if( isHighlighted )
					{
						result.AppendFormat( "", start, newPos - 1 );
					}
					continue;
				}

				for( ; changeIndex < changes.Count; changeIndex++ )
				{
					RequestParser change = changes[ changeIndex ];
					// Changes before the region are passed over; for an insert the end is Index-1,
					// so with region 4..6 an insert at 7 still counts as inside.
					if( change.Index < region.begin )
					{
						continue;
					}
					int changeEnd = change.Index + ( change.ResponseMode == ResponseMode.Insert ? -1 : 0 );
					if( changeEnd > region.end )
					{
						break;
					}
					// Copies the unchanged old entries between the last position and this change.
					if( oldPos < change.Index )
					{
						newPos += change.Index - oldPos;
						result.AppendFormat( "", oldPos, change.Index - 1 );
						if( isHighlighted )
						{
							result.AppendFormat( "", oldPos > region.begin ? oldPos : region.begin, change.Index - 1 );
						}
						oldPos = change.Index;
					}

					switch( change.ResponseMode )
					{
						// A delete only advances oldPos. When highlighted, the deleted range is
						// split into runs by whether the innermost stored region at each position
						// is this one ('!') or not ('_').
						case ResponseMode.Delete:
						{
							int deleteStart = oldPos;
							oldPos += change.Length;
							if( isHighlighted )
							{
								bool inside = object.ReferenceEquals( state.FindInnermost( deleteStart, deleteStart, panels ), region );
								int runStart = deleteStart;
								for( int pos = deleteStart + 1; pos < oldPos; pos++ )
								{
									bool posInside = object.ReferenceEquals( state.FindInnermost( pos, pos, panels ), region );
									if( posInside != inside )
									{
										result.AppendFormat( "", inside ? '!' : '_', runStart, pos - 1 );
										runStart = pos;
										inside = posInside;
									}
								}
								result.AppendFormat( "", inside ? '!' : '_', runStart, oldPos - 1 );
							}
							break;
						}
						// Sends Length current entries from newPos; oldPos stays put.
						case ResponseMode.Insert:
						{
							int insertStart = newPos;
							newPos += change.Length;
							for( int i = insertStart; i < newPos; i++ )
							{
								result.Append( "" );
								Match.Render( result, currentMap.GetPanelByIndex( i ) );
								result.Append( '\n' );
							}
							if( isHighlighted )
							{
								bool inside = object.ReferenceEquals( state.FindInnermost( oldPos, oldPos - 1, panels ), region );
								result.AppendFormat( "", inside ? '!' : '_', insertStart, newPos - 1 );
							}
							break;
						}
						// Advances both positions and sends the new entries. Highlight runs keep
						// the same offset in both maps, new = newStart + (pos - oldStart); with
						// oldStart 10, newStart 12 and a switch at 13, the old run is 10..12 and
						// the new run 12..14.
						case ResponseMode.Replace:
						{
							int newStart = newPos;
							int oldStart = oldPos;
							newPos += change.Length;
							oldPos += change.Length;
							for( int i = newStart; i < newPos; i++ )
							{
								result.Append( "" );
								Match.Render( result, currentMap.GetPanelByIndex( i ) );
								result.Append( '\n' );
							}
							if( isHighlighted )
							{
								bool inside = object.ReferenceEquals( state.FindInnermost( oldStart, oldStart, panels ), region );
								int runOld = oldStart;
								int runNew = newStart;
								for( int pos = oldStart + 1; pos < oldPos; pos++ )
								{
									bool posInside = object.ReferenceEquals( state.FindInnermost( pos, pos, panels ), region );
									if( posInside != inside )
									{
										result.AppendFormat( "", inside ? '!' : '_', runOld, pos - 1 );
										result.AppendFormat( "", inside ? '!' : '_', runNew, newStart + pos - 1 - oldStart );
										runOld = pos;
										runNew = newStart + pos - oldStart;
										inside = posInside;
									}
								}
								result.AppendFormat( "", inside ? '!' : '_', runOld, oldPos - 1 );
								result.AppendFormat( "", inside ? '!' : '_', runNew, newPos - 1 );
							}
							break;
						}
					}
				}

				// Highlights the part of the region left after its last change.
				if( isHighlighted && oldPos <= region.end )
				{
					result.AppendFormat( "", oldPos, region.end );
				}
			}

			// Copies the rest of the stored map after the last region.
			if( oldPos < state.ContentMap.Length )
			{
				newPos += state.ContentMap.Length - oldPos;
				result.AppendFormat( "", oldPos, state.ContentMap.Length );
				oldPos = state.ContentMap.Length;
			}

			int sessionCount = page.Session.Count;
			// Stores the current map under the new id; CreateStateId gave that id a different slot
			// from the previous one.
			StringBuilder.LoadingPanel.Store( page, CacheSlotCount, stateId, currentMap, matchLengths, panels.Values, LoadingTypesSummary );
			int expectedCount = changes.Count + page.Session.Count;

			// Each hidden value becomes an 's' line with its key and value, written in Hashtable
			// order.
			foreach( System.Collections.DictionaryEntry entry in hiddenValues )
			{
				result.Append( 's' );
				result.Append( ' ' );
				Match.Render( result, (string)entry.Key );
				result.Append( ' ' );
				Match.Render( result, (string)entry.Value );
				result.Append( '\n' );
			}

			// Stays true unless there are changes and at least one chosen region's panel is
			// updateable.
			bool updateAll = true;
			if( changes.Count > 0 )
			{
				if( regions != null )
				{
					sessionCount += changes.Count;
					if( sessionCount != expectedCount )
					{
						foreach( FormParser region in regions )
						{
							region.begin += region.end - region.begin;
							region.end += region.begin;
						}
					}
				}

				// A single updateable region gets a specific command: body, page (no stored map,
				// changed match lengths, or neither) or a named panel with its begin, end and id.
				if( regions.Length == 1 )
				{
					FormParser region = regions[ 0 ];
					CheckedPanel panel = (CheckedPanel)panels[ region.id ];
					if( panel.updateable )
					{
						updateAll = false;
						if( region.id == BodyKey )
						{
							result.AppendFormat( "", bodyPanel.begin, bodyPanel.end );
							processor.Render( "", "", "", "", "" );
							processor.Render( "", "", "", "", "" );
						}
						else if( region.id == PageKey )
						{
							if( state.ContentMap.Length == 0 )
							{
								result.Append( "" );
								processor.Render( "", "", "", "", "" );
								processor.Render( "", "", "", "", "" );
							}
							else if( state.HasChanged( matchLengths ) )
							{
								result.Append( "" );
								processor.Render( "", "", "", "", "" );
								processor.Render( "", "", "", "", "" );
							}
							else
							{
								result.Append( "" );
								processor.Render( "", "", "", "", "" );
								processor.Render( "", "", "", "", "" );
							}
						}
						else
						{
							result.AppendFormat( "", panel.begin, panel.end, panel.id );
							processor.Render( "", "", "", "", "" );
							processor.Render( "", "", "", "", "" );
						}
					}
				}
				else
				{
					// The header goes out once, before the first updateable region; if no region
					// is updateable, updateAll stays true.
					bool first = true;
					foreach( FormParser region in regions )
					{
						CheckedPanel panel = (CheckedPanel)panels[ region.id ];
						if( !panel.updateable )
						{
							continue;
						}
						if( first )
						{
							result.Append( "" );
							first = false;
							updateAll = false;
						}
						result.AppendFormat( "", panel.begin, panel.end, panel.id );
					}
					if( !updateAll )
					{
						result.Append( "" );
						processor.Render( "", "", "", "", "" );
						processor.Render( "", "", "", "", "" );
					}
				}
			}

			if( updateAll )
			{
				result.Append( "" );
				processor.Render( "", "", "", "", "" );
				processor.Render( "", "", "", "", "" );
			}

			// Each pre-registered script is wrapped and written through Match.Render; with none,
			// alternate text is sent.
			if( processor.preRegisteredScripts.Count > 0 )
			{
				result.Append( "" );
				foreach( string script in processor.preRegisteredScripts.Values )
				{
					result.Append( "" );
					Match.Render( result, script );
					result.Append( "" );
				}
				result.Append( "" );
			}
			else
			{
				result.Append( "" );
			}

			// The loading-types line is sent only when the summary differs from the stored one.
			if( state.LoadingTypes != LoadingTypesSummary )
			{
				result.Append( "" );
				result.Append( LoadingTypesSummary );
				result.Append( '\n' );
			}

			// Post-registered items are sent only when highlighting is on, with their four fields
			// separated by spaces.
			if( processor.postRegisteredScripts.Count > 0 && highlight )
			{
				foreach( Processor.UpdateablePanel item in processor.postRegisteredScripts.Values )
				{
					result.Append( "" );
					Match.Render( result, item.Render );
					result.Append( ' ' );
					Match.Render( result, item.SetFocus );
					result.Append( ' ' );
					Match.Render( result, item.AppendFormat );
					result.Append( ' ' );
					Match.Render( result, item.Format );
					result.Append( '\n' );
				}
			}

			// The new id that the client sends back next time.
			result.AppendFormat( "", stateId );
			if( lastClientAddress != HttpContext.Current.Request.UserHostAddress )
			{
				result.Remove( 0, result.Length );
				string[] lines = new string[] { "", "", "", "", "", "", "", "", "", "", "" };
				foreach( string line in lines )
				{
					result.Append( line );
				}
			}
			result.Append( "" );
			return result;
		}

		private partial class InternalPanel
		{
			/// <summary>
			/// regionOffsets has one zeroed slot per stored region; position counts old-map entries
			/// consumed so far.
			/// </summary>
			private FormParser[] regions;
			private int[] regionOffsets;
			private int regionIndex;
			private int position;

			public int Position
			{
				get { return position; }
			}

			public InternalPanel( FormParser[] regions )
			{
				this.regions = regions;
				regionOffsets = new int[ regions.Length ];
			}

			public void Skip( int count )
			{
				position += count;
			}

			/// <summary>
			/// Marks a zero-width range at the cursor without moving it.
			/// </summary>
			public StringBuilder.UpdateablePanel Insert( int count )
			{
				return Mark( position, 0 );
			}

			/// <summary>
			/// Marks the covered old entries, then moves past them; Replace below does the same.
			/// </summary>
			public StringBuilder.UpdateablePanel Delete( int count )
			{
				StringBuilder.UpdateablePanel result = Mark( position, count );
				position += count;
				return result;
			}

			public StringBuilder.UpdateablePanel Replace( int count )
			{
				StringBuilder.UpdateablePanel result = Mark( position, count );
				position += count;
				return result;
			}
		}

		/// <summary>
		/// Snapshot of one response: the state id, map values, regions built from the panels, match
		/// lengths and the loading-types summary; it is marked serializable.
		/// </summary>
		[Serializable]
		private class LoadingPanel
		{
			public ulong StateId;
			public int[] ContentMap;
			public FormParser[] Regions;
			public int[] MatchLengths;
			public string LoadingTypes;

			/// <summary>
			/// Shared by all instances, so CreateStateId locks it; Random is not thread-safe.
			/// </summary>
			private static readonly Random random = new Random();

			/// <summary>
			/// Null arguments become empty arrays or an empty string, except that null panels leave
			/// Regions null, which BuildResponse replaces.
			/// </summary>
			public LoadingPanel( ulong stateId, int[] contentMap, int[] matchLengths, System.Collections.ICollection panels, string loadingTypes )
			{
				StateId = stateId;
				if( contentMap == null )
				{
					ContentMap = new int[0];
				}
				else
				{
					ContentMap = contentMap;
				}
				if( matchLengths == null )
				{
					MatchLengths = new int[0];
				}
				else
				{
					MatchLengths = matchLengths;
				}
				if( loadingTypes == null )
				{
					LoadingTypes = "";
				}
				else
				{
					LoadingTypes = loadingTypes;
				}
				if( panels == null )
				{
					Regions = null;
					return;
				}
				Regions = new FormParser[ panels.Count ];
				int index = 0;
				foreach( CheckedPanel panel in panels )
				{
					Regions[ index++ ] = FormParser.FromPanel( panel );
				}
			}

			/// <summary>
			/// Puts the ticks in the upper 32 bits (higher tick bits are shifted out) and a random
			/// value in the lower bits. The random part stays below int.MaxValue minus slotCount,
			/// so adding one never carries into the tick bits. If the id shares the previous id's
			/// slot, one is added: with 10 slots and a previous slot of 4, a candidate in slot 4
			/// moves to slot 5.
			/// </summary>
			public static ulong CreateStateId( ulong previousId, uint slotCount )
			{
				ulong ticks = (ulong)DateTime.Now.Ticks;
				ulong randomPart;
				lock( random )
				{
					randomPart = (ulong)random.Next( 1, int.MaxValue - (int)slotCount );
				}
				ulong id = ticks << 32 | randomPart;
				if( id % slotCount == previousId % slotCount )
				{
					id++;
				}
				return id;
			}

			/// <summary>
			/// True when the counts differ or any element differs; two empty arrays compare equal,
			/// as when SkipMatchLengths is on for both requests.
			/// </summary>
			internal bool HasChanged( int[] lengths )
			{
				if( MatchLengths.Length != lengths.Length )
				{
					return true;
				}
				for( int i = 0; i < lengths.Length; i++ )
				{
					if( lengths[ i ] != MatchLengths[ i ] )
					{
						return true;
					}
				}
				return false;
			}

			/// <summary>
			/// The slot is stateId modulo slotCount, and storing overwrites whatever that slot
			/// held.
			/// </summary>
			public static void Store( Page page, uint slotCount, ulong stateId, UncheckedPanel map, int[] matchLengths, System.Collections.ICollection panels, string loadingTypes )
			{
				int slot = (int)( stateId % slotCount );
				StringBuilder.LoadingPanel state = new StringBuilder.LoadingPanel( stateId, map.OffsetsArray, matchLengths, panels, loadingTypes );
				StringBuilder.stateCache.Set( "" + slot.ToString( CultureInfo.InvariantCulture ), state );
			}

			/// <summary>
			/// A zero id means there is no prior state; a cached snapshot whose id differs belongs
			/// to another id that reused the slot and is dropped. The fallback carries the
			/// requested id and null Regions.
			/// </summary>
			public static StringBuilder.LoadingPanel Load( Page page, ulong stateId, uint slotCount )
			{
				StringBuilder.LoadingPanel state = null;
				if( stateId != 0 )
				{
					int slot = (int)( stateId % slotCount );
					state = (StringBuilder.LoadingPanel)StringBuilder.stateCache.Get( "" + slot.ToString( CultureInfo.InvariantCulture ) );
					if( state != null && state.StateId != stateId )
					{
						state = null;
					}
				}
				if( state == null )
				{
					state = new StringBuilder.LoadingPanel( stateId, null, null, null, null );
				}
				return state;
			}

			/// <summary>
			/// Returns the smallest stored region, among those whose id is still a panel, with
			/// begin ≤ start and end ≤ its end; ties keep the first. With page 0..20 and a 5..9,
			/// position 7 gives a. It returns null when no region qualifies.
			/// </summary>
			public FormParser FindInnermost( int start, int end, System.Collections.Hashtable panels )
			{
				FormParser best = null;
				int bestSize = int.MaxValue;
				foreach( FormParser region in Regions )
				{
					if( panels[ region.id ] == null )
					{
						continue;
					}
					int size = region.end - region.begin;
					if( region.begin > start )
					{
						continue;
					}
					if( end > region.end )
					{
						continue;
					}
					if( bestSize <= size )
					{
						continue;
					}
					bestSize = size;
					best = region;
				}
				return best;
			}

			/// <summary>
			/// Copies each stored sent flag onto the matching current panel; ids with no current
			/// panel are ignored.
			/// </summary>
			internal void ApplyTo( System.Collections.Hashtable panels )
			{
				foreach( FormParser region in Regions )
				{
					object panel = panels[ region.id ];
					if( panel != null )
					{
						((CheckedPanel)panel).sent = region.sent;
					}
				}
			}
		}

		/// <summary>
		/// Return type of the cursor methods; BuildResponse ignores those return values.
		/// </summary>
		private enum UpdateablePanel
		{
			RegisterAjaxUpdateScript = 0,
			SetFocus = 1,
			AppendFormat = 2,
		}
	}
}
