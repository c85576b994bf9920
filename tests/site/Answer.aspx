<%@ Page Language="C#" %>
<script runat="server">
	protected void Page_Init(object sender, EventArgs e)
	{
		Jalsanix.Processor.Init(this).JalsanixBeforeAnalyze += Processor_BeforeAnalyze;
	}

	protected void Page_Load(object sender, EventArgs e)
	{
		if (!IsPostBack)
			return;
		Jalsanix.Processor processor = Jalsanix.Processor.Instance(this);
		processor.RegisterAjaxUpdateScript("Greet", "greet('" + Name.Text + "')");
		processor.SetFocus(Name);
		Result.Text = "Reply: thanks " + Name.Text;
	}

	// Puts "Answer for you:" in place of "Reply:" in the content the Processor analyzes.
	protected void Processor_BeforeAnalyze(object sender, EventArgs e)
	{
		Jalsanix.Processor processor = (Jalsanix.Processor)sender;
		int index = processor.Content.IndexOf("Reply:");
		if (index < 0)
			return;
		processor.RemoveSubstring(index, "Reply:".Length);
		processor.InsertSubstring(index, "Answer for you:");
	}
</script>
<html>
<body>
	<form id="Form" runat="server">
		<jx:Panel id="ResultPanel" runat="server">
			<asp:Label id="Result" runat="server" Text="Waiting"/>
		</jx:Panel>
		<asp:TextBox id="Name" runat="server"/>
	</form>
</body>
</html>
