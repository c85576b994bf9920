// Stand-in for the library's hidden string decoder. The arguments of Module.a("…", n) are the
// code's own strings in hidden form; they are not decoded here (README, "Hidden strings"): a(text, key)
// hands back text unchanged.
namespace Jalsanix
{
	internal static class Module
	{
		internal static string a(string text, int key)
		{
			return text;
		}
	}
}
