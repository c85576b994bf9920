// Stand-in for the hidden core client script resource and its key (README, "Hidden strings"): the
// script is not restored, so both members return no content.
namespace Jalsanix
{
	internal static class FilteredPanel
	{
		internal static byte[] Render()
		{
			return new byte[0];
		}

		internal static byte[] OnPreRender()
		{
			return new byte[0];
		}
	}
}
