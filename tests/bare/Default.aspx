<%@ Page Language="C#" %>
<html>
<body>
	<form id="Form" runat="server">
		<jx:Processor runat="server"/>
	</form>
</body>
</html>
