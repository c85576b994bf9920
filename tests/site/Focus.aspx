<%@ Page Language="C#" %>
<script runat="server">
	protected void Page_Load(object sender, EventArgs e)
	{
		Jalsanix.Processor.Instance(this).ForceFocusScript = Request.QueryString["force"] != "false";
	}
</script>
<html>
<body>
	<form id="Form" runat="server">
		<jx:Processor runat="server"/>
		<p>No control here asks for a postback script.</p>
	</form>
</body>
</html>
