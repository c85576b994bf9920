<%@ Page Language="C#" %>
<script runat="server">
	protected void First_Click(object sender, EventArgs e)
	{
		FirstLabel.Text = "First clicked at " + DateTime.Now.ToLongTimeString();
	}

	protected void Second_Click(object sender, EventArgs e)
	{
		SecondLabel.Text = "Second clicked at " + DateTime.Now.ToLongTimeString();
	}
</script>
<html>
<head><title>Jalsanix example</title></head>
<body>
	<form id="Form" runat="server">
		<jx:Processor runat="server"/>
		<jx:Panel id="FirstPanel" runat="server">
			<asp:Label id="FirstLabel" runat="server" Text="First not clicked"/>
			<asp:Button id="FirstButton" runat="server" Text="First" OnClick="First_Click"/>
		</jx:Panel>
		<jx:Panel id="SecondPanel" runat="server">
			<asp:Label id="SecondLabel" runat="server" Text="Second not clicked"/>
			<asp:Button id="SecondButton" runat="server" Text="Second" OnClick="Second_Click"/>
		</jx:Panel>
	</form>
</body>
</html>
