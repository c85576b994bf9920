<%@ Page Language="C#" %>
<script runat="server">
	protected void Page_Load(object sender, EventArgs e)
	{
		Jalsanix.Processor.Instance(this).PostProcessingLevel = (Jalsanix.PostProcessingLevel)
			Enum.Parse(typeof(Jalsanix.PostProcessingLevel), Request.QueryString["level"]);
	}
</script>
<html>
<body>
	<form id="Form" runat="server">
		<jx:Processor runat="server"/>
		<asp:TextBox id="Name" runat="server"/>
		<asp:RequiredFieldValidator id="NameRequired" runat="server" ControlToValidate="Name" ErrorMessage="Name required"/>
		<asp:CheckBox id="Check" runat="server"/>
		<asp:DropDownList id="List" runat="server"><asp:ListItem>A</asp:ListItem><asp:ListItem>B</asp:ListItem></asp:DropDownList>
		<asp:Button id="Submit" runat="server" Text="Submit"/>
	</form>
</body>
</html>
