<%@ Page Language="C#" %>
<%@ Import Namespace="System.Reflection" %>
<script runat="server">
	// After the page, writes what the Processor tracked (its internals, read by reflection).
	protected override void Render(HtmlTextWriter writer)
	{
		base.Render(writer);
		if (writer.GetType() != typeof(HtmlTextWriter))
			return;
		BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
		object content = typeof(Jalsanix.Processor).GetField("content", flags).GetValue(Jalsanix.Processor.Instance(this));
		Hashtable panels = (Hashtable)content.GetType().GetField("panels", flags).GetValue(content);
		object track = panels["TrackPanel"];
		writer.Write("<!--tracked " + track.GetType().GetField("updateable").GetValue(track) + " "
			+ track.GetType().GetField("loadingType").GetValue(track) + " " + panels.ContainsKey("Plain") + "-->");
	}
</script>
<html>
<body>
	<form id="Form" runat="server">
		<jx:Processor runat="server"/>
		<jx:Panel id="TrackPanel" runat="server" JalsanixUpdateable="false" JalsanixLoading="TrackMouse">
			Loading...
		</jx:Panel>
		<asp:Panel id="Plain" runat="server">
			Plain
		</asp:Panel>
	</form>
</body>
</html>
