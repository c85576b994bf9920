namespace Jalsanix
{
	/// <summary>
	/// Provides classes that are used for post-back state optimization, client-side page updating, AJAX-interaction improvement and DOM manipulation.
	/// </summary>
	public class NamespaceDoc
	{
	   // This class exists solely to provide documentation comments for namespace.
	}
}
