namespace Jalsanix
{
	/// <summary>
	/// Names a Panel renders for the page writers (DESCryptoServiceProvider, LicenseException), which
	/// consume them, and the ViewState keys of its properties.
	/// </summary>
	internal static class RenderApi
	{
		internal const string JalsanixUpdateable = "loadingenabled";
		internal const string NullValue = "false";
		internal const string JalsanixLoading = "loading";
		internal const string Updateable = "_g9aUpd";
		internal const string Loading = "_g9aLdn";

		/// <summary>
		/// The loading attribute's value for each LoadingType, in the enum's order.
		/// </summary>
		internal static readonly string[] LoadingValues = new string[] { "none", "static", "mouse", "container" };
	}
}
