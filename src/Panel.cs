using System.ComponentModel;
using System.Drawing;
using System.Web.UI;

namespace Jalsanix
{
	/// <summary>
	/// Use panels for client-side page update optimization. Each panel is regarded by Jalsanix as a separate container, thus each panel refresh is performed more efficiently than updating a whole form or document.
	/// </summary>
	[ToolboxBitmapAttribute(typeof(Panel))]
	[DescriptionAttribute("Use panels for client-side page update optimization. Each panel is regarded by Jalsanix as a separate container, thus each panel refresh is performed more efficiently than updating a whole form or document.")]
	[CategoryAttribute("Jalsanix")]
	[BrowsableAttribute(true)]
	public class Panel : System.Web.UI.WebControls.Panel
	{
		public Panel()
			: base()
		{
		}

		protected override void AddAttributesToRender(HtmlTextWriter writer)
		{
			if (!this.JalsanixUpdateable)
			{
				writer.AddAttribute(RenderApi.JalsanixUpdateable, RenderApi.NullValue);
			}

			LoadingType l = this.JalsanixLoading;
			if (l != LoadingType.None)
			{
				writer.AddAttribute(RenderApi.JalsanixLoading, RenderApi.LoadingValues[(int)l]);
			}

			base.AddAttributesToRender(writer);
		}

		/// <summary>
		/// Sets or retrieves a value of type bool that indicates whether a panel can be updated by the Jalsanix client-side code.
		/// </summary>
		[CategoryAttribute("Jalsanix")]
		[DefaultValueAttribute(true)]
		[DescriptionAttribute("Sets or retrieves a value of type bool that indicates whether a panel can be updated by the Jalsanix client-side code.")]
		[BrowsableAttribute(true)]
		public virtual bool JalsanixUpdateable
		{
			get
			{
				return ((this.ViewState[RenderApi.Updateable] as bool?) ?? true);
			}

			set
			{
				this.ViewState[RenderApi.Updateable] = value;
			}
		}

		/// <summary>
		/// Sets or retrieves a value of type bool that indicates whether a panel should be displayed any AJAX-request begins and hidden when the request is over. By placing any ASP.NET content onto the panel with the JalsanixLoading property set to true (typically an animated GIF image or progress indicator), you can inform visitor that application is communicating with the server.
		/// </summary>
		[CategoryAttribute("Jalsanix")]
		[DefaultValueAttribute(LoadingType.None)]
		[DescriptionAttribute("Sets or retrieves a value of type bool that indicates whether a panel should be displayed any AJAX-request begins and hidden when the request is over. By placing any ASP.NET content onto the panel with the JalsanixLoading property set to true (typically an animated GIF image or progress indicator), you can inform visitor that application is communicating with the server.")]
		[BrowsableAttribute(true)]
		public virtual LoadingType JalsanixLoading
		{
			get
			{
				return ((this.ViewState[RenderApi.Loading] as LoadingType?) ?? LoadingType.None);
			}

			set
			{
				this.ViewState[RenderApi.Loading] = value;
			}
		}
	}
}
