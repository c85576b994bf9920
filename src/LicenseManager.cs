/*
 * Declares an internal interface for rendering, with or without an HtmlTextWriterTag, and for
 * adding style attributes as key-value pairs.
 */
using System.ComponentModel;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using ICSharpCode.SharpZipLib.Zip;
using Microsoft.Win32;
using System.Security.Cryptography;
namespace Jalsanix
{
    internal interface LicenseManager
    {
        void Render(HtmlTextWriterTag tag);
        void Render();
        void AddStyleAttribute(string key, string value);
    }
}
