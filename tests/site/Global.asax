<%@ Application Language="C#" %>
<script runat="server">
	protected void Application_BeginRequest(object sender, EventArgs e)
	{
		Jalsanix.Processor.Init(this);
	}
</script>
