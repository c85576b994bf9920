<%@ Page Language="C#" %>
<script runat="server">
	protected void Page_Init(object sender, EventArgs e)
	{
		Jalsanix.Processor.Init(this, Timer_Elapsed);
	}

	// A site's own writer: the page renders through it when asked for.
	public class SiteWriter : HtmlTextWriter
	{
		public SiteWriter(System.IO.TextWriter writer) : base(writer)
		{
		}
	}

	protected override HtmlTextWriter CreateHtmlTextWriter(System.IO.TextWriter writer)
	{
		return Request.QueryString["writer"] == "site" ? new SiteWriter(writer) : base.CreateHtmlTextWriter(writer);
	}

	protected void Timer_Elapsed(object sender, EventArgs e)
	{
		Result.Text = "Timer elapsed";
	}

	protected void Post_Click(object sender, EventArgs e)
	{
		Result.Text = "Posted";
	}
</script>
<html>
<body>
	<form id="Form" runat="server">
		<jx:Panel id="ResultPanel" runat="server">
			<asp:Label id="Result" runat="server" Text="Waiting"/>
		</jx:Panel>
		<asp:Button id="Post" runat="server" Text="Post" OnClick="Post_Click"/>
	</form>
</body>
</html>
