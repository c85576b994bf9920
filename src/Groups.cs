/*
 * Three named values numbered consecutively 0, 1 and 2.
 */
using System.Security.Cryptography;
using System.Drawing.Imaging;
using System.Drawing.Text;

namespace Jalsanix {
	internal enum Groups {
		Render = 0,
		OnPreRender = 1,
		GetTextWriterWrapper = 2,
	}
}
