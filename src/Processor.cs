/*
 * Provides a per-page ASP.NET control that collects client update scripts, holds page settings and
 * passes the page to the Jalsanix post-processing pipeline. Init(Page) or OnInit registers one
 * instance per page in HttpContext.Items. OnLoad creates the content buffer and hooks
 * Page.PreRender; at pre-render the content is attached to the page and Hashtable.PostProcess
 * runs. Settings resolve through a per-instance cache, then session or view state, then the
 * Jalsanix configuration section, then built-in defaults. A postback aimed at the control raises
 * TimerElapsed, and static helpers write view state to the __ZIPSTATE hidden field and read it
 * back, inflating it with gzip.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Configuration;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using ICSharpCode.SharpZipLib.GZip;

namespace Jalsanix
{
	/// <summary>
	/// A page holds at most one instance: ID, UniqueID and ClientID are fixed to the same constant,
	/// and RegisterInstance rejects a second object for the same page. IPostBackEventHandler lets
	/// postbacks aimed at that ID raise TimerElapsed.
	/// </summary>
	[
	System.ComponentModel.DefaultEvent("TimerElapsed"),
	ToolboxBitmap(typeof(Processor)),
	ToolboxData("<{0}:Processor runat=\"server\" id=\"" + Processor.ControlName + "\"></{0}:Processor>"),
	System.ComponentModel.Browsable(true),
	Description("Page Output Processor. Use this component to integrate Jalsanix via aggregation into your existing Page class."),
	Category(PanelCategory)
	]
	public class Processor : Control, IPostBackEventHandler
	{
		#region Loading panel
		/// <summary>
		/// A TextBox that is never added to the control tree. The constructor sets its Page
		/// directly, Render writes nothing, and AutoPostBack is on while view state is off when its
		/// pre-render logic runs.
		/// </summary>
		private class LoadingPanel : TextBox
		{
			public LoadingPanel(Page page)
			{
				this.AutoPostBack	= true;
				this.EnableViewState= false;
				base.Page= page;
			}

			public override Page Page
			{
				get { return base.Page;  }
				set { base.Page= value; }
			}

			protected override void Render(HtmlTextWriter writer) { }
			
			/// <summary>
			/// Exposes the protected OnPreRender so OnPagePreRender can run it.
			/// </summary>
			public void RaisePreRender(EventArgs e)
			{
				this.OnPreRender(e);
			}
		}
		#endregion
		#region Updateable panel
		/// <summary>
		/// Holds the four strings passed to Render, stored per unique ID in postRegisteredScripts;
		/// the fields are readonly once constructed.
		/// </summary>
		internal class UpdateablePanel
		{
			public readonly string Render		, 
			                       SetFocus		, 
			                       AppendFormat	, 
			                       Format		;

			public UpdateablePanel(string format, string setFocus, string appendFormat, string render)
			{
				this.Render		= format		;
				this.SetFocus	= setFocus		;
				this.AppendFormat=	appendFormat;
				this.Format	= render		;
			}
		}
		#endregion
		#region Internal settings
		/// <summary>
		/// Numeric values double as indexes into panelKeys, so the two must stay in the same order.
		/// GetDefaultValue and GetSetting each switch over every member and throw for any other
		/// value.
		/// </summary>
		internal enum InternalPanel
		{
			JalsanixEnabled				= 0,
			PreloadAjaxContent			= 1,
			FallBackTimeout				= 2,
			FallBackTimeoutMessage		= 3,
			ForceFocusScript			= 4,
			IgnoreScriptChanges			= 5,
			HistoryDepth				= 6,
			DisableFormWhilePostBack	= 7,
			PostProcessingLevel			= 8,
			ResponseCompression			= 9,
			SessionExpirationHandling	= 10,
			HandlePageTransition		= 11,
			ShowAdvisor					= 12,
			TimerInterval				= 13,
		}
		#endregion

		/// <summary>
		/// ControlName is the fixed control ID and the prefix of every session, view state and
		/// HttpContext.Items key. ConstantState names the hidden field and is also the LosFormatter
		/// key modifier.
		/// </summary>
		private const string  ControlName   = "JalsanixProcessor", 
							  ConstantState = "__ZIPSTATE"		, 
							  PanelCategory	= "Jalsanix"			;
		/// <summary>
		/// Chunk size for inflating; GetInflatedBytes starts its output stream at twice this, 32
		/// KB.
		/// </summary>
		private const int     BufferSize	= 16 * 1024;
		private bool isDisposed = false;
		/// <summary>
		/// Created in OnLoad. Content, RemoveSubstring, InsertSubstring and OnPagePreRender
		/// dereference it, so they work only after the load stage.
		/// </summary>
		private StringBuilder  content	= null;
		/// <summary>
		/// Update scripts keyed by caller-chosen name (pre) and by control unique ID (post);
		/// passing null for the script or append text removes a key.
		/// </summary>
		internal ListDictionary	postRegisteredScripts = null, 
								preRegisteredScripts  = null 
								;
		private LoadingPanel	loadingPanel = null;
		/// <summary>
		/// Client ID last passed to SetFocus, or null when focus was cleared.
		/// </summary>
		internal string			setFocus	= null;
		private EventHandler	beforeAnalyze = null;
		/// <summary>
		/// Configuration section read once in the constructor. values caches each setting after its
		/// first lookup, so later reads skip session, view state and configuration.
		/// </summary>
		private System.Collections.IDictionary	config = null;
		private System.Collections.Hashtable	values = null;

		/// <summary>
		/// ID is assigned through the overriding setter, which accepts only ControlName.
		/// </summary>
		public Processor()
		{
			this.preRegisteredScripts	= new ListDictionary();
			this.postRegisteredScripts	= new ListDictionary();
			this.loadingPanel			= null;
			this.setFocus= null;
			this.config = ConfigSection;
			this.values = new System.Collections.Hashtable();
			this.ID = ControlName;
		}

		public override void Dispose()
		{
			// The flag keeps the loading panel from being disposed twice, while base.Dispose still
			// runs on every call.
			if (!this.isDisposed)
			{
				this.isDisposed = true;
				if (loadingPanel != null) this.loadingPanel.Dispose();
			}

			base.Dispose();
		}

		/// <summary>
		/// A null key throws. A null or empty script removes the key, and a repeated key replaces
		/// the earlier script. SetFocus and TimerInterval use fixed keys here, so each keeps only
		/// one script at a time.
		/// </summary>
		public void RegisterAjaxUpdateScript(string key, string script)
		{
			if (key == null) throw new System.ArgumentNullException(string.Empty);
			
			if (script == null || script == string.Empty)
				this.preRegisteredScripts.Remove(key);
			else
				this.preRegisteredScripts[key]= script;
		}

		/// <summary>
		/// Stores the update entry for uniqueID, or removes it when append is null. Null format and
		/// setFocus become empty strings before storing, while a null uniqueID or loadingScript
		/// throws.
		/// </summary>
		internal void Render(string uniqueID, string format, string setFocus, string append, string loadingScript)
		{
			if (uniqueID == null) throw new ArgumentNullException(string.Empty);
			if (loadingScript==null) throw new ArgumentNullException(string.Empty);
			if (format		== null) format		  = string.Empty;
			if (setFocus	== null) setFocus	  = string.Empty;

			if (append == null)
				this.postRegisteredScripts.Remove(uniqueID);
			else
				this.postRegisteredScripts[uniqueID]= new UpdateablePanel(format, setFocus, append, loadingScript);
		}


		/// <summary>
		/// Calls ArrayList.Initialize for the application and returns whatever
		/// ArrayList.HandleScriptRequest reports. OnPagePreRender later refuses to run unless
		/// ArrayList.IsInitialized is true for the current application instance.
		/// </summary>
		public static bool Init(HttpApplication httpApplication)
		{
			ArrayList.Initialize(httpApplication);
			
			return ArrayList.HandleScriptRequest();
		}

		/// <summary>
		/// Registration here does nothing new when Init(Page) already registered this same object,
		/// but throws if a different Processor was registered for the page first.
		/// </summary>
		protected override void OnInit(EventArgs e)
		{
			base.OnInit(e);
			RegisterInstance(Page, this);
		}

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			this.content = new StringBuilder(this);
			// Any post-processing level other than Default turns off smart navigation for the
			// page.
			if (this.PostProcessingLevel != PostProcessingLevel.Default)
			{
				Page.SmartNavigation = false;
			}

			// The PreRender hook is added only here, after content is created, so the buffer
			// exists by the time OnPagePreRender runs.
			Page.PreRender += new EventHandler(OnPagePreRender);
		}

		/// <summary>
		/// Attaching content must come before Hashtable.PostProcess receives the page and this
		/// processor. With ForceFocusScript on, the hidden loading panel is created once and its
		/// pre-render is raised with the page's arguments.
		/// </summary>
		private void OnPagePreRender(object sender, EventArgs args)
		{
			if (!ArrayList.IsInitialized(HttpContext.Current.ApplicationInstance)) 
				throw new HttpException("Jalsanix can not handle the page on postback");

			this.content.AttachTo(Page);
			Hashtable.PostProcess(Page, this);
			if (ForceFocusScript)
			{
				if (loadingPanel == null)
					loadingPanel = new LoadingPanel(Page);

				this.loadingPanel.RaisePreRender(args);
			}
		}

		/// <summary>
		/// Returns the registered processor for the page, creating one, registering it and adding
		/// it to page.Controls if none exists yet. A non-null handler is attached on every call, so
		/// calling twice with the same handler subscribes it twice.
		/// </summary>
		public static Processor Init(Page page, EventHandler timerElapsedEventHandler)
		{
			Processor processor = null;

			if (page == null)
				throw new ArgumentNullException("page");
			processor = Processor.Instance(page);
			if (processor == null)
			{
				processor = new Processor();
				RegisterInstance(page, processor);
				page.Controls.Add(processor);
			}
			if (timerElapsedEventHandler != null)
				processor.TimerElapsed += timerElapsedEventHandler;

			return processor;
		}

		public static Processor Init(Page page)
		{
			return Processor.Init(page, null);
		}

		/// <summary>
		/// Returns null when no processor has been registered for the page in the current request.
		/// </summary>
		public static Processor Instance(Page page)
		{
			return Processor.GetPageFields(page);
		}

		/// <summary>
		/// Re-registering the same object is allowed; only a different object for the same page
		/// throws ApplicationException.
		/// </summary>
		private static void RegisterInstance(Page page, Processor instance)
		{
			Processor processor = Processor.GetPageFields(page);
			if (processor != null && !object.ReferenceEquals(processor, instance))
				throw new ApplicationException(Processor.ControlName + " invalid instantiation");
			Processor.SetPageFields(page, instance);
		}

		/// <summary>
		/// The registry lives in HttpContext.Items, so it lasts one request, and is keyed by
		/// ControlName plus the page's hash code; a hash code of 42 gives the key
		/// JalsanixProcessor42.
		/// </summary>
		private static Processor GetPageFields(Page page)
		{
			return (Jalsanix.Processor)HttpContext.Current.Items[Processor.ControlName + page.GetHashCode()];
		}

		private static void SetPageFields(Page page, Processor pageFields)
		{
			HttpContext.Current.Items[Processor.ControlName + page.GetHashCode()] = pageFields;
		}

		/// <summary>
		/// At run time nothing is written; in a designer, a div showing the fixed ID stands in for
		/// the control.
		/// </summary>
		protected override void Render(HtmlTextWriter writer)
		{
			if (this.DesignMode)
				writer.Write("<div>" + this.ID + "</div>");
		}

		/// <summary>
		/// True if the page, this control or its parent is sited in design mode.
		/// </summary>
		private bool DesignMode
		{
			get
			{
				if (Page != null && Page.Site != null && Page.Site.DesignMode) return true;
				if (base.Site != null && base.Site.DesignMode) return true;
				if (base.Parent != null && base.Parent.Site != null &&
					base.Parent.Site.DesignMode)
					return true;
				return false;
			}
		}

		public void SetFocus(string clientID)
		{
			ApplyFocus(clientID);
		}

		/// <summary>
		/// A null control clears focus the same way as SetFocus(null).
		/// </summary>
		public void SetFocus(Control control)
		{
			if (control != null)
				ApplyFocus(control.ClientID);
			else
				ApplyFocus(null);
		}

		/// <summary>
		/// For a control whose ClientID is Name, this registers aux.setFocus('Name') under the
		/// ControlName key; null removes that script.
		/// </summary>
		private void ApplyFocus(string setFocus)
		{
			this.setFocus = setFocus;
			if (this.setFocus != null)
				RegisterAjaxUpdateScript(ControlName, string.Format("aux.setFocus('{0}')", this.setFocus));
			else
				RegisterAjaxUpdateScript(ControlName, null);
		}

		/// <summary>
		/// Add and remove are synchronized on this instance. OnBeforeAnalyze raises the handlers
		/// with EventArgs.Empty.
		/// </summary>
		public event EventHandler JalsanixBeforeAnalyze
		{
			[MethodImplAttribute(MethodImplOptions.Synchronized)]
			add
			{
				beforeAnalyze += value;
			}
			[MethodImplAttribute(MethodImplOptions.Synchronized)]
			remove
			{
				beforeAnalyze -= value;
			}
		}

		internal void OnBeforeAnalyze(string viewState)
		{
			if (beforeAnalyze != null)
				beforeAnalyze(this, EventArgs.Empty);
		}

		[Browsable(false)]
		public string Content
		{
			get { return content.Content; }
		}

		/// <summary>
		/// Edits go straight to the content buffer, so indexes refer to its current text.
		/// </summary>
		public void RemoveSubstring(int startIndex, int count)
		{
			content.RemoveSubstring(startIndex, count);
		}

		public void InsertSubstring(int startIndex, string value)
		{
			content.InsertSubstring(startIndex, value);
		}

		/// <summary>
		/// These defaults match the DefaultValue attributes on the properties, and their runtime
		/// types decide how GetConfigValue parses configuration strings.
		/// </summary>
		private static object GetDefaultValue(InternalPanel argument)
		{
			switch (argument)
			{
				case InternalPanel.JalsanixEnabled				: return true;
				case InternalPanel.PreloadAjaxContent			: return false;
				case InternalPanel.FallBackTimeout				: return 20;
				case InternalPanel.FallBackTimeoutMessage		: return string.Empty;
				case InternalPanel.ForceFocusScript				: return true;
				case InternalPanel.IgnoreScriptChanges			: return false;
				case InternalPanel.HistoryDepth					: return 2;
				case InternalPanel.DisableFormWhilePostBack		: return false;
				case InternalPanel.PostProcessingLevel			: return Jalsanix.PostProcessingLevel.Default;
				case InternalPanel.ResponseCompression			: return true;
				case InternalPanel.SessionExpirationHandling	: return Jalsanix.SessionExpirationHandling.FallbackToAspNet;
				case InternalPanel.HandlePageTransition			: return true;
				case InternalPanel.ShowAdvisor					: return true;
				case InternalPanel.TimerInterval				: return 0;
				default											: throw new ArgumentOutOfRangeException("argument", ((int)argument).ToString(CultureInfo.InvariantCulture));
			}
		}

		/// <summary>
		/// Gives the effective value of any setting through its public property, so the same cache,
		/// session, view state and configuration lookup applies.
		/// </summary>
		internal object GetSetting(InternalPanel argument)
		{
			switch (argument)
			{
				case InternalPanel.JalsanixEnabled				: return this.JalsanixEnabled;
				case InternalPanel.PreloadAjaxContent			: return this.PreloadAjaxContent;
				case InternalPanel.FallBackTimeout				: return this.FallBackTimeout;
				case InternalPanel.FallBackTimeoutMessage		: return this.FallBackTimeoutMessage;
				case InternalPanel.ForceFocusScript				: return this.ForceFocusScript;
				case InternalPanel.IgnoreScriptChanges			: return this.IgnoreScriptChanges;
				case InternalPanel.HistoryDepth					: return this.HistoryDepth;
				case InternalPanel.DisableFormWhilePostBack		: return this.DisableFormWhilePostBack;
				case InternalPanel.PostProcessingLevel			: return this.PostProcessingLevel;
				case InternalPanel.ResponseCompression			: return this.ResponseCompression;
				case InternalPanel.SessionExpirationHandling	: return this.SessionExpirationHandling;
				case InternalPanel.HandlePageTransition			: return this.HandlePageTransition;
				case InternalPanel.ShowAdvisor					: return this.ShowAdvisor;
				case InternalPanel.TimerInterval				: return this.TimerInterval;
				default											: throw new ArgumentOutOfRangeException("argument", ((int)argument).ToString(CultureInfo.InvariantCulture));
			}
		}

		/// <summary>
		/// Lookup order is the per-instance cache, then session for JalsanixEnabled when a session
		/// exists, otherwise view state, then configuration and finally the default. Defaults are
		/// never null, so the cache holds a value after the first call.
		/// </summary>
		private object GetValue(InternalPanel setting)
		{
			if (values[setting] != null)
				return values[setting];

			string key = panelKeys[(int)setting];
			object  value = null;

			// JalsanixEnabled is the only setting read from session; when a session exists, its
			// view state entry is not consulted.
			if (setting == InternalPanel.JalsanixEnabled && HttpContext.Current != null && HttpContext.Current.Session != null)
				value = HttpContext.Current.Session[Jalsanix.Processor.ControlName + key];
			else 
			if (ViewState != null)
				value = ViewState[Jalsanix.Processor.ControlName + key];

			if (value == null)
				value = GetConfigValue(setting, key, config);

			values[setting] = value;

			return value;
		}

		internal static System.Collections.IDictionary ConfigSection
		{
			get { return System.Configuration.ConfigurationSettings.GetConfig(ControlName) as System.Collections.IDictionary; }
		}

		/// <summary>
		/// FallBackTimeout has the int default 20, so a configuration string "30" is parsed with
		/// the invariant culture to 30, and a missing key yields 20. Bool strings go through
		/// bool.Parse, enum names are parsed ignoring case, and strings pass through unchanged. A
		/// value that fails to parse throws, and for typed settings a non-string entry fails the
		/// string cast.
		/// </summary>
		internal static object GetConfigValue(InternalPanel setting, string key, System.Collections.IDictionary config)
		{
			if (config == null)
				config = ConfigSection;

			object internalValue = null, 
				   defaultValue = GetDefaultValue(setting);

			if (config != null)
			{
				if (key == null)
					key = panelKeys[(int)setting];
				internalValue = config[key];

				if (internalValue != null)
				{
					Type  memberType = defaultValue.GetType();

					if (memberType == typeof(bool))
						internalValue = bool.Parse((string)internalValue);
					else
					if (memberType == typeof(int))
						internalValue = int.Parse((string)internalValue, System.Globalization.CultureInfo.InvariantCulture);
					else
					if (memberType == typeof(Jalsanix. SessionExpirationHandling))
						internalValue = System.Enum.Parse(typeof(Jalsanix. SessionExpirationHandling), (string)internalValue, true);
					else
					if (memberType == typeof(Jalsanix. PostProcessingLevel))
						internalValue = System.Enum.Parse(typeof(Jalsanix. PostProcessingLevel), (string)internalValue, true);
					else
					if (memberType != typeof(System.String))
						throw new System.ArgumentException("Invalid typed member", panelKeys[(int)setting]);
				}
			}

			if (internalValue == null)
				internalValue = defaultValue;

			return internalValue;
		}

		/// <summary>
		/// Writes only when the new value differs from the effective one, so assigning the current
		/// default stores nothing in session or view state. JalsanixEnabled goes to session when
		/// one exists and every other setting goes to view state; the cache is updated either way.
		/// </summary>
		private void SetValue(InternalPanel setting, bool newValue)
		{
			bool value = (bool)GetValue(setting);

			if (value == newValue) return;

			if (setting == InternalPanel.JalsanixEnabled && HttpContext.Current != null && HttpContext.Current.Session != null)
				HttpContext.Current.Session[ControlName + panelKeys[(int)setting]] = newValue;
			else
			if (ViewState != null)
				ViewState[ControlName + panelKeys[(int)setting]] = newValue;

			values[setting] = newValue;
		}

		private void SetValue(InternalPanel setting, int newValue)
		{
			int value = (int)GetValue(setting);

			if (value == newValue) return;

			if (ViewState != null)
				ViewState[ControlName + panelKeys[(int)setting]] = newValue;

			values[setting] = newValue;
		}

		/// <summary>
		/// Strings compare by value here, so assigning an equal string writes nothing.
		/// </summary>
		private void SetValue(InternalPanel setting, string newValue)
		{
			string value = (string)GetValue(setting);

			if (value == newValue) return;

			if (ViewState != null)
				ViewState[ControlName + panelKeys[(int)setting]] = newValue;

			values[setting] = newValue;
		}

		private void SetValue(InternalPanel setting, Jalsanix.SessionExpirationHandling newValue)
		{
			Jalsanix.SessionExpirationHandling value = (Jalsanix.SessionExpirationHandling)GetValue(setting);

			if (value == newValue) return;

			if (ViewState != null)
				ViewState[ControlName + panelKeys[(int)setting]] = newValue;

			values[setting] = newValue;
		}

		private void SetValue(InternalPanel setting, Jalsanix . PostProcessingLevel newValue)
		{
			Jalsanix.PostProcessingLevel value = (Jalsanix.PostProcessingLevel)GetValue(setting);

			if (value == newValue) return;

			if (ViewState != null)
				ViewState[ControlName + panelKeys[(int)setting]] = newValue;

			values[setting] = newValue;
		}

		[Category(PanelCategory)]
		[DefaultValue(true)]
		public virtual bool JalsanixEnabled
		{
			get { return (bool)GetValue(InternalPanel.JalsanixEnabled); }
			set { SetValue(InternalPanel.JalsanixEnabled, value); }
		}

        [Category(PanelCategory)]
        [DefaultValue(false)]
        [Description("Indicates whether the Jalsanix should preload encoded version of the page for a faster interaction with the server.")]
		public virtual bool PreloadAjaxContent
		{
			get { return (bool)GetValue(InternalPanel.PreloadAjaxContent); }
			set { SetValue(InternalPanel.PreloadAjaxContent, value); }
		}

		[Category(PanelCategory)]
		[DefaultValue(20), Description("Defines the time limit in seconds for the client-side code to wait for a server response.")]
		public virtual int FallBackTimeout
		{
			get { return (int)GetValue(InternalPanel.FallBackTimeout); }
			set { SetValue(InternalPanel.FallBackTimeout, value); }
		}

		[Category(PanelCategory)]
		[DefaultValue("")]
		[Description("Defines an error message displayed to website visitors when AJAX request to the server has timed out and there occurs switching to a Web 1.0 postback.")]
		public virtual string FallBackTimeoutMessage
		{
			get { return (string)GetValue(InternalPanel.FallBackTimeoutMessage); }
			set { SetValue(InternalPanel.FallBackTimeoutMessage, value); }
		}

        [Category(PanelCategory)]
        [Description("Forces ASP.NET 2.0 page to always render a script which maintains focus during postbacks.")]
        [DefaultValue(true)]
        public virtual bool ForceFocusScript
        {
            get { return (bool)GetValue(InternalPanel.ForceFocusScript); }
            set { SetValue(InternalPanel.ForceFocusScript, value); }
        }

        [Category(PanelCategory)]
        [Description("Indicates that Jalsanix should ignore changes in the client-side scripts of a web page.")]
        [DefaultValue(false)]
        public virtual bool IgnoreScriptChanges
        {
            get { return (bool)GetValue(InternalPanel.IgnoreScriptChanges); }
            set { SetValue(InternalPanel.IgnoreScriptChanges, value); }
        }

        [Category(PanelCategory)]
        [DefaultValue(2), Description("Defines a size of the internal stack of website pages already retrieved by the client.")]
        public virtual int HistoryDepth
        {
            get { return (int)GetValue(InternalPanel.HistoryDepth); }
            set { SetValue(InternalPanel.HistoryDepth, value); }
        }

		[Category(PanelCategory)]
		[DefaultValue(false)]
		[Description("Defines whether the web form will be disabled during AJAX updates.")]
		public virtual bool DisableFormWhilePostBack
		{
			get { return (bool)GetValue(InternalPanel.DisableFormWhilePostBack); }
			set { SetValue(InternalPanel.DisableFormWhilePostBack, value); }
		}

		[Category(PanelCategory)]
		[DefaultValue(PostProcessingLevel.Default)]
		[Description("Post processing level")]
		public virtual Jalsanix.PostProcessingLevel PostProcessingLevel
		{
			get { return (PostProcessingLevel)GetValue(InternalPanel.PostProcessingLevel); }
			set { SetValue(InternalPanel.PostProcessingLevel, value); }
		}

	    [DefaultValue(true)]
	    [Category(PanelCategory)]
	    [Description("Enables or disables response compression.")]
	    public virtual bool ResponseCompression
	    {
	        get { return (bool)GetValue(InternalPanel.ResponseCompression); }
	        set { SetValue(InternalPanel.ResponseCompression, value); }
	    }

	    [Description("Specifies one of the available modes of session expiration handling and recovery.")]
	    [Category(PanelCategory)]
	    [DefaultValue(SessionExpirationHandling.FallbackToAspNet)]
	    public virtual SessionExpirationHandling SessionExpirationHandling
	    {
	        get { return (SessionExpirationHandling)GetValue(InternalPanel.SessionExpirationHandling); }
	        set { SetValue(InternalPanel.SessionExpirationHandling, value); }
	    }

	    [DefaultValue(true)]
        [Category(PanelCategory)]
        [Description("Gets or sets a value indicating that the client-side code should handle navigation from one AJAX-enabled ASP.NET page to another. ")]
        public virtual bool HandlePageTransition
        {
            get { return (bool)GetValue(InternalPanel.HandlePageTransition);	}
            set { SetValue(InternalPanel.HandlePageTransition, value); }
        }

        [Browsable(false)]
        [Category(PanelCategory)]
        public bool ShowAdvisor
        {
            get { return (bool)GetValue(InternalPanel.ShowAdvisor); }
        }

        [Category(PanelCategory)]
        [DefaultValue(0)]
        [Description("Sets the interval in seconds at which to execute an AJAX-based page update.")]
        public int TimerInterval
        {
            get { return (int)GetValue(InternalPanel.TimerInterval); }
            set
            {
				// Negative values are clamped to 0. With the interval at 0, assigning -5 passes
				// this check and becomes 0, so SetValue stores nothing, but the script below is
				// still registered with timeout = 0.
				if (this.TimerInterval == value) return;
				if (value < 0)
                {
					value = 0;
                }
                SetValue(InternalPanel.TimerInterval, value);
				// The script, kept under a fixed key, sets the client processor's timeout to the
				// new interval; 15 yields processor.timeout = 15.
				RegisterAjaxUpdateScript("Jalsanix.Processor.Timeout", "{ var processor = aux.getProcessor(); if (processor != null) processor.timeout = " + value.ToString() + "; }");
			}
		}

		/// <summary>
		/// Indexed by the InternalPanel value. Each entry is the configuration key and, after the
		/// ControlName prefix, the session or view state key; HistoryDepth (6) maps to
		/// JalsanixProcessorHistoryDepth.
		/// </summary>
		internal static readonly string[] panelKeys = new string[]
		{
			"JalsanixEnabled"			,
			"PreloadAjaxContent"  		,
			"FallBackTimeout"			,
			"FallBackTimeoutMessage"	,
			"ForceFocusScript"			,
			"IgnoreScriptChanges"		,
			"HistoryDepth"				,
			"DisableFormWhilePostBack"	,
			"PostProcessingLevel"		,
			"ResponseCompression"		,
			"SessionExpirationHandling"	,
			"HandlePageTransition"		,
			"ShowAdvisor"				,
			"TimerInterval"				,
		};

		#region TimerElapsed stuff

		/// <summary>
		/// Key object for this event in the control's Events list.
		/// </summary>
		private static readonly object EventTimerElapsed = new object();

		[Category("Action"), Description("Occurs when the timer interval elapses.")]
		public event EventHandler TimerElapsed
		{
			add    { Events.AddHandler(EventTimerElapsed, value);		}
			remove { Events.RemoveHandler(EventTimerElapsed, value);	}
		}

		protected virtual void OnTimerElapsed(EventArgs e)
		{
			EventHandler tickEvent = (EventHandler)Events[EventTimerElapsed];
			if (tickEvent != null) tickEvent(this, e);
		}

		/// <summary>
		/// Any postback aimed at this control raises TimerElapsed; the event argument is not used.
		/// </summary>
		protected virtual void RaisePostBackEvent(string eventArgument)
		{
			OnTimerElapsed(new EventArgs());
		}

		void IPostBackEventHandler.RaisePostBackEvent(string eventArgument)
		{
			RaisePostBackEvent(eventArgument);
		}

		#endregion
		
		/// <summary>
		/// UniqueID and ClientID both return the fixed ID, with no naming-container prefix, so
		/// client script can address the control by that name.
		/// </summary>
		public override string UniqueID
		{
			get { return this.ID; }
		}

		[DefaultValue(ControlName)]
		[Browsable(false)]
		public override string ID
		{
			get 
			{
				return Processor.ControlName;
			}
			// The setter accepts only ControlName and throws ArgumentException for any other
			// value; the getter ignores the stored ID.
			set 
			{
				if (value != ControlName) throw new ArgumentException("Invalid " + value + " identifier");
				base.ID= value;
			}
		}

		public override string ClientID
		{
			get { return this.ID;  }
		}

		/// <summary>
		/// Reads until Read returns 0, copying each chunk into the memory stream. inputLength ends
		/// equal to the total bytes read, which matches the returned array's length.
		/// </summary>
		private static void GetInflatedBytes(Stream gzipInputStream, out byte[] inputBytes, out int inputLength)
		{
			inputBytes	= null	;
			inputLength	= 0		;
			using (MemoryStream inflatedMemoryStream = new MemoryStream(2 * Processor.BufferSize))
			{
				byte[] bytes = new byte[Processor.BufferSize];
				int readLength = 0;
				do
				{
					readLength = gzipInputStream.Read(bytes, 0, bytes.Length);
					if (readLength > 0)
					{
						inflatedMemoryStream.Write(bytes, 0, readLength);
						inputLength += readLength;
					}
				}
				while (readLength > 0);
				inputBytes = inflatedMemoryStream.ToArray();
			}
		}

		/// <summary>
		/// Expects the __ZIPSTATE field in the posted form. It reverses CompressViewState's
		/// character swaps (Q_8- becomes Q/8=), base64-decodes the text and inflates it with gzip.
		/// The bytes are then re-encoded to base64 because LosFormatter reads a base64 string.
		/// </summary>
		public static object DecompressViewState(Page page)
		{
			string value = page.Request.Form[ConstantState];
			value = value.Replace('-', '=');
			value = value.Replace('_', '/');
			byte[] bytes = System.Convert.FromBase64String(value);
			object state = null;

			byte[] inputBytes = null;
			int    inputLength= 0;
			using (MemoryStream memoryStream = new MemoryStream(bytes))
			using (GZipInputStream inflater = new GZipInputStream(memoryStream))
				GetInflatedBytes(inflater, out inputBytes, out inputLength);

			// The formatter needs the same MAC setting and key modifier as in CompressViewState,
			// or deserialization fails.
			LosFormatter formatter = new LosFormatter(true, ConstantState);
			state = formatter.Deserialize(System.Convert.ToBase64String(inputBytes, 0, inputLength));
			return state;
		}

		/// <summary>
		/// Serializes with LosFormatter and turns its base64 text back into bytes, then hands them
		/// to StringBuilder.Compress. The result is base64-encoded with / swapped for _ and = for -
		/// (Q/8= becomes Q_8-), leaving + as is, and registered as the __ZIPSTATE hidden field.
		/// </summary>
		public static void CompressViewState(Page page, object state)
		{
			byte[] inputBuffer = null;
			using (StringWriter sourceWriter = new StringWriter(CultureInfo.InvariantCulture))
			{
				LosFormatter formatter= new LosFormatter(true, ConstantState);
				formatter.Serialize(sourceWriter, state);
				inputBuffer= Convert.FromBase64String(sourceWriter.ToString());
			}
			byte[] outputBytes= StringBuilder.Compress(inputBuffer);
			string textState  = System.Convert.ToBase64String(outputBytes, 0, outputBytes.Length);
			textState = textState.Replace('/', '_');
			textState = textState.Replace('=', '-');
			page.RegisterHiddenField(Jalsanix.Processor.ConstantState, textState);
		}
	}
}
