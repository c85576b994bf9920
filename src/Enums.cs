/*
 * Declares enumerations: a bit-flag set choosing post-processing steps, and plain enums for modes
 * and options.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using ICSharpCode.SharpZipLib.Zip;
using Microsoft.Win32;
using System.Security.Cryptography;
namespace Jalsanix
{
    [Flags]
    public enum PostProcessingLevel
    {
        Disabled = 0,
        EliminateSubmitBehavior = 1,
        AnchorScan = 2,
        AutoPostBack = 4,
        /// <summary>
        /// Default is 3, that is EliminateSubmitBehavior (1) | AnchorScan (2), so AutoPostBack (4)
        /// stays off by default.
        /// </summary>
        Default = 3
    }
    internal enum ResponseMode
    {
        /// <summary>
        /// Starting at 1 leaves 0 unnamed; Insert is 2 and Replace is 3.
        /// </summary>
        Delete = 1,
        Insert,
        Replace
    }
    /// <summary>
    /// Unlike ResponseMode, numbering starts at 0.
    /// </summary>
    internal enum PanelStream
    {
        Render,
        OnPreRender,
        GetTextWriterWrapper,
        Instance
    }
    public enum LoadingType
    {
        None,
        Static,
        TrackMouse,
        ParentPanel
    }
    public enum SessionExpirationHandling
    {
        FallbackToAspNet,
        RewriteContent,
        KeepAlive
    }
}
