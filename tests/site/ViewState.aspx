<%@ Page Language="C#" %>
<script runat="server">
	protected override void SavePageStateToPersistenceMedium(object state)
	{
		Jalsanix.Processor.CompressViewState(this, state);
	}

	protected override object LoadPageStateFromPersistenceMedium()
	{
		return Jalsanix.Processor.DecompressViewState(this);
	}

	// Text of the given length that gzip does not shrink much.
	static string Filler(int length)
	{
		Random random = new Random(length);
		char[] text = new char[length];
		for (int i = 0; i < length; i++)
			text[i] = (char)random.Next('a', 'z' + 1);
		return new string(text);
	}

	protected void Page_Load(object sender, EventArgs e)
	{
		int size = int.Parse(Request.QueryString["size"]);
		if (!IsPostBack)
			ViewState["Filler"] = Filler(size);
		else
			ViewState["Posts"] = (ViewState["Posts"] == null ? 0 : (int)ViewState["Posts"]) + 1;
		Result.Text = ViewState["Posts"] + " " + ((string)ViewState["Filler"] == Filler(size) ? "intact" : "changed");
	}
</script>
<html>
<body>
	<form id="Form" runat="server">
		<jx:Processor runat="server"/>
		<asp:Label id="Result" runat="server"/>
		<asp:Button id="Post" runat="server" Text="Post"/>
	</form>
</body>
</html>
