<%@ Page Language="C#" %>
<script runat="server">
	protected void Page_Load(object sender, EventArgs e)
	{
		Jalsanix.Processor processor = Jalsanix.Processor.Init(this);
		if (Request.QueryString["set"] != null)
		{
			processor.FallBackTimeout = 9;
			processor.JalsanixEnabled = true;
		}
		Values.Text = processor.FallBackTimeout + " " + processor.PostProcessingLevel + " " + processor.JalsanixEnabled;
	}
</script>
<html>
<body>
	<form id="Form" runat="server">
		<span id="Values"><asp:Literal id="Values" runat="server"/></span>
		<asp:Button id="Post" runat="server" Text="Post"/>
	</form>
</body>
</html>
