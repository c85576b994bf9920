/*
 * Rewrites an ASP.NET page before it is sent, according to the flags in a PostProcessingLevel
 * value. A recursive walk over the control tree changes client attributes on buttons and links,
 * turns off client-side validation and turns on AutoPostBack. When the anchor-scan flag is set, a
 * regular-expression pass over the processor's text inserts script into anchor tags instead. Small
 * synchronized Hashtable and StringDictionary subclasses keep keyed values. A Stream wrapper holds
 * all writes in memory and hands them to the wrapped stream, followed by a fixed trailer, only
 * when it is closed.
 */
using System;
using System.IO;
using System.Text;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

namespace Jalsanix {
    /// <summary>
    /// Static helpers only; the per-type Render overloads are picked by the type tests in
    /// Render(Control, PostProcessingLevel), and Render(Page, Processor) does the text-level anchor
    /// pass.
    /// </summary>
    internal class Hashtable {
        /// <summary>
        /// Built once and shared by every call; Compiled trades startup time for faster repeated
        /// matching, and IgnoreCase with Multiline lets tags match in any letter case anywhere in
        /// the text.
        /// </summary>
        static readonly System.Text.RegularExpressions.Regex anchorPattern = new System
            .Text.RegularExpressions.Regex(Module.a(
                "8Ð;\r\a*òÄ>î:«Ö´ÿó3UçÎ Ys*±XoÃE\u000bNC!ç±d×â5²=P=¼µ@,¤«ä5»", 11
               ), System.Text.RegularExpressions.RegexOptions.Compiled | 
               System.Text.RegularExpressions.RegexOptions
                .IgnoreCase | System.Text.RegularExpressions.RegexOptions
                .Multiline);
        /// <summary>
        /// Joins an existing handler to appended script: null or empty gives "", so nothing is
        /// prefixed, and "f()" gives "f();".
        /// </summary>
        static string AppendSeparator(string value) {           
            if (value == null)
                return "";
            if (value == string.Empty)
                return "";
            return value + ';';
        }

        /// <summary>
        /// Null and empty count as unmarked; otherwise the marker string's presence decides, which
        /// lets each Render overload skip a control it has already rewritten.
        /// </summary>
        static bool ContainsMarker(string value) {
            if (value == null)
                return false;
            if (value == string.Empty)
                return false;
            return (false | value.IndexOf(Module.a("ù", 19)) >= 0);
        }
        /// <summary>
        /// Replaces the button's submit with a client-script postback that carries CommandArgument
        /// as the event argument, appended after any existing handler.
        /// </summary>
        public static void Render(System.Web.UI.WebControls.Button button) {
            string handler = ((System.Web.UI.WebControls.WebControl)button)
                .Attributes[Module.a("\u019c", 10)];
            // Returning here makes a second pass over the same button a no-op instead of appending
            // the postback twice.
            if (ContainsMarker(handler))
                return;
            string postBack = null;
            postBack = ((System.Web.UI.Control)button).Page.GetPostBackClientHyperlink(
                ((System.Web.UI.Control)button), button.CommandArgument);
            ((System.Web.UI.WebControls.WebControl)button).Attributes[Module.a(
                "\u019c", 10)] = AppendSeparator(handler) + postBack + Module.a("}", 10);
        }

        /// <summary>
        /// Same steps as the Button overload; ImageButton does not derive from Button in ASP.NET,
        /// so it needs its own overload and its own type test.
        /// </summary>
        public static void Render(System.Web.UI.WebControls.ImageButton button) {
            string handler = ((System.Web.UI.WebControls.WebControl)button)
                .Attributes[Module.a("f", 15)];
            if (ContainsMarker(handler))
                return;
            string postBack = null;
            postBack = ((System.Web.UI.Control)button).Page.GetPostBackClientHyperlink(
                ((System.Web.UI.Control)button), button.CommandArgument);
            ((System.Web.UI.WebControls.WebControl)button).Attributes[Module.a(
                "f", 15)] = AppendSeparator(handler) + postBack + Module.a("F", 15);
        }
        /// <summary>
        /// An empty NavigateUrl falls back to an attribute value, and nothing is done when both are
        /// null or empty or when the URL starts with the given prefix.
        /// </summary>
        public static void Render(System.Web.UI.WebControls.HyperLink link) {
            string url = link.NavigateUrl;
            if (url == null || url == string.Empty) {
                url = ((System.Web.UI.WebControls.WebControl)link).Attributes[
                    Module.a("9ó", 15)];
            }
            if (url == null)
                return;
            if (url == string.Empty)
                return;
            if (url.StartsWith(Module.a("9ó", 15)))
                return;
            if (url.StartsWith(Module.a("9ó", 15)))
                return;
            string handler = ((System.Web.UI.WebControls.WebControl)link)
                .Attributes[Module.a("9ó", 15)];
            if (ContainsMarker(handler))
                return;
            ((System.Web.UI.WebControls.WebControl)link).Attributes[
                Module.a(";ö", 15)] = AppendSeparator(handler) + Module.a(";ö", 15);
        }
        /// <summary>
        /// The anchor is left alone when HRef is null or empty or starts with either prefix;
        /// otherwise a fixed script is appended after any existing handler unless the marker is
        /// already present.
        /// </summary>
        public static void Render(System.Web.UI.HtmlControls.HtmlAnchor anchor) {
            string url = anchor.HRef;
            if (url == null)
                return;
            if (url == string.Empty) {
                return;
            } else if (url.StartsWith(Module.a(":Ñ", 11))) {
                return;
            } else if (url.StartsWith(Module.a("3Ò", 11))) {
                return;
            }
            string handler = ((System.Web.UI.HtmlControls.HtmlControl)anchor)
                .Attributes[Module.a("&ó", 11)];
            if (ContainsMarker(handler))
                return;
            ((System.Web.UI.HtmlControls.HtmlControl)anchor).Attributes[Module
                .a("#ò", 11)] = AppendSeparator(handler) + Module.a("Dç", 11);
        }
        /// <summary>
        /// Turning off client script means validation for this control runs only on the server
        /// during postback.
        /// </summary>
        public static void Render(System.Web.UI.WebControls.BaseValidator validator) {
            validator.EnableClientScript = false;
        }
        /// <summary>
        /// List controls such as DropDownList or CheckBoxList then post back as soon as their
        /// selection changes.
        /// </summary>
        public static void Render(System.Web.UI.WebControls.ListControl list) {
            if (!list.AutoPostBack)
                list.AutoPostBack = true;
        }
        /// <summary>
        /// RadioButton derives from CheckBox, so it is also switched to post back on every change.
        /// </summary>
        public static void Render(System.Web.UI.WebControls.CheckBox checkBox) {
            if (!checkBox.AutoPostBack)
                checkBox.AutoPostBack = true;
        }
        public static string RegisterAjaxUpdateScript(Panel panel) {
            return panel.ClientID;
        }
        /// <summary>
        /// Walks the tree depth first; every control is tested against the flags and then its own
        /// children are visited with the same level.
        /// </summary>
        public static void Render(System.Web.UI.Control c, 
            PostProcessingLevel level) {
            foreach (System.Web.UI.Control control in c.Controls) {
                if (control is Panel) {
                    RegisterAjaxUpdateScript((Panel)control);
                }
                // The else-if chain means each control gets at most one of these rewrites.
                if ((level & PostProcessingLevel.EliminateSubmitBehavior) != 0) {
                    if (control is System.Web.UI.WebControls.Button)
                        Render((System.Web.UI.WebControls.Button)control);   
                    else if (control is System.Web.UI.WebControls.ImageButton)
                        Render((System.Web.UI.WebControls.ImageButton)control);
                    else if (control is System.Web.UI.WebControls.BaseValidator)
                        Render((System.Web.UI.WebControls.BaseValidator)control);
                    else if (control is System.Web.UI.WebControls.HyperLink) {
                        // When AnchorScan is set, links are left to the text scan in ScanAnchors
                        // rather than rewritten here.
                        if ((level & PostProcessingLevel.AnchorScan) == 0)
                            Render((System.Web.UI.WebControls.HyperLink)control);
                    }
                    else if (control is System.Web.UI.HtmlControls.HtmlAnchor) {
                        if ((level & PostProcessingLevel.AnchorScan) == 0)
                            Render((System.Web.UI.HtmlControls.HtmlAnchor)control);
                    }
                }
                if ((level & PostProcessingLevel.AutoPostBack) != 0) {
                    if (control is System.Web.UI.WebControls.CheckBox)
                        Render((System.Web.UI.WebControls.CheckBox)control);
                    else if (control is System.Web.UI.WebControls.ListControl)
                        Render((System.Web.UI.WebControls.ListControl)control);
                }
                // Recursion depth equals the nesting depth of the control tree.
                if (control.HasControls()) {
                    Render(control, level);
                }
            }
        }
        /// <summary>
        /// Entry point for the tree pass over the whole page with the processor's flags.
        /// </summary>
        public static void PostProcess(System.Web.UI.Page page, 
            Processor processor) {
            Render((System.Web.UI.Control)page, processor.PostProcessingLevel);
        }
        /// <summary>
        /// Runs the text pass only when the AnchorScan flag is set.
        /// </summary>
        public static void ScanAnchors(System.Web.UI.Page page, 
            Processor processor) {
            if ((processor.PostProcessingLevel & PostProcessingLevel.AnchorScan) == 0)
                return;
            if (processor.PostProcessingLevel == 0)
                return;
            Render(page, processor);
        }
        /// <summary>
        /// Operates on processor.Content rather than on controls, so it also reaches anchors
        /// written as literal markup.
        /// </summary>
        public static void Render(System.Web.UI.Page page, Processor processor) {
            string content = processor.Content;
            System.Text.RegularExpressions.MatchCollection matches = anchorPattern.Matches(content);
            // Matches are walked from last to first, so each insertion lies before any already
            // made and the offsets of earlier matches still point at the same text.
            for (int matchIndex = matches.Count - 1; matchIndex >= 0; matchIndex--) {
                System.Text.RegularExpressions.Match match = matches[matchIndex];
                if (! (match != null))
                    continue;
                if (! match.Success)
                    continue;
                // Both collections are read from capture groups and indexed in step, so the n-th
                // name pairs with the n-th value.
                System.Text.RegularExpressions.CaptureCollection names = match
                    .Groups[Module.a("Ëì", 14)]
                    .Captures;
                System.Text.RegularExpressions.CaptureCollection values = match
                    .Groups[Module.a("Ëì", 14)]
                    .Captures;
                // End offsets are one past the captured value; they stay -1 when the attribute is
                // absent.
                int urlEnd = -1;
                int handlerEnd = -1;
                string url = null;
                string handler = null;
                for (int n = 0; n < names.Count; n++) {
                    string name = names[n].ToString().ToLower(System.Globalization
                        .CultureInfo.InvariantCulture);
                    string value = values[n].ToString();
                    if (name == Module.a("Ëì", 14)) {
                        url = value;
                        urlEnd = values[n].Index + values[n].Length;
                    } else if (name == Module.a("Ëì", 14)) {
                        handler = value;
                        handlerEnd = values[n].Index + values[n].Length;
                    }
                }
                if (url == null)
                    continue;
                if (url == "")
                    continue;
                if (url.ToLower(System.Globalization.CultureInfo
                    .InvariantCulture)
                    .StartsWith(Module.a("Ëì", 14)))
                    continue;
                if (url.StartsWith(Module.a("Ëì", 14)))
                    continue;
                // A handler already holding the marker means this anchor was handled before, so it
                // is skipped.
                if (handler != null && handler.IndexOf(Module.a("-", 14)) >= 0)
                    continue;
                string script = Module.a("ÒàÁà5øÝçæ`Ôæ¬×Ì³Ä×³ÛÈ", 14);
                // With an existing handler the script is placed right after the handler's captured
                // text, and the href is not touched.
                if (handler != null) {
                    processor.InsertSubstring(handlerEnd, script);
                    continue;
                }
                // Steps past a closing quote so the insertion lands after the attribute. For
                // content `<a href="x.aspx">` the value starts at index 9 with length 6, giving
                // urlEnd 15; content[15] is '"', so urlEnd becomes 16. A value ending at the very
                // end of content would make this index throw.
                char quote = content[urlEnd];
                if (quote == '\'')
                    urlEnd++;
                else if (quote == '"')
                    urlEnd++;
                // The script is substituted into this format, which is formatted with the
                // invariant culture so the output does not depend on server locale.
                string format = Module.a(
                    "Ôìfìe Ý×ª¥)´&×è±ó?®òozÐÒ>Íãfàw¾®:ÿðw", 14
                   );
                processor.InsertSubstring(urlEnd, string.Format(System.Globalization
                    .CultureInfo.InvariantCulture, format, script));
            }
        }
}

/// <summary>
/// Hashtable keyed by long; writes and the IsLatest scan lock SyncRoot so they do not interleave.
/// </summary>
[System.Reflection.DefaultMemberAttribute("Item")]
    internal class Regex : System.Collections.Hashtable {
        [System.Runtime.CompilerServices.SpecialName]
        public void Set(long key, string value) {
            lock (SyncRoot)
                this[key] = value;
        }
        /// <summary>
        /// Finds the entry with the largest key and reports whether the given key and value are
        /// exactly that entry. With entries 3→"a" and 7→"b", (7,"b") gives true and (3,"a") gives
        /// false.
        /// </summary>
        public bool IsLatest(long key, string value) {         
            long latestKey;          
            System.IDisposable disposable;            
            string latestValue;
            System.Collections.IDictionaryEnumerator entries;
            latestKey = Int64.MinValue;
            latestValue = null;
            lock (SyncRoot) {
                entries = GetEnumerator();
                try {
                    while (entries.MoveNext()) {
                        System.Collections.DictionaryEntry entry = (System
                            .Collections.DictionaryEntry)entries.Current;
                        long entryKey = (long)entry.Key;
                        // A strict comparison keeps the first of equal keys. On an empty table
                        // latestKey stays Int64.MinValue and latestValue stays null.
                        if (entryKey <= latestKey)
                            continue;
                        latestKey = entryKey;
                        latestValue = (string)entry.Value;
                    }
                } finally {
                    disposable = entries as System.IDisposable;
                    if (disposable != null)
                        disposable.Dispose();
                }            
            }
            // The value comparison is ordinal string equality, so null only equals null.
            if (key != latestKey)
                return false;
            return (latestValue == value);
           
        }
    }

    /// <summary>
    /// Maps a client host address to a string built from the time of its last Render call.
    /// </summary>
    internal class StringFormParser
        : System.Collections.Specialized.StringDictionary {
        /// <summary>
        /// Bitwise complement of the current ticks: later calls produce smaller numbers, for
        /// example ticks 5 become -6. A repeat from the same address overwrites its earlier entry.
        /// </summary>
        public void Render() {
            System.Web.HttpRequest request = System.Web.HttpContext.Current
                .Request;
            this[request.UserHostAddress] = (~DateTime.Now.Ticks)
                .ToString(Module.a("Ù±", 18), System.Globalization
                .CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Keeps the stored value that string.Compare ranks lowest, starting from -1 formatted the
        /// same way. It then checks whether the current client's entry is that value. A client with
        /// no entry reads null and gets false.
        /// </summary>
        public bool RegisterAjaxUpdateScript() {
            string current = null;
            object lowest = (-1L).ToString(Module.a("ªª", 3), System.Globalization
                .CultureInfo.InvariantCulture);
            foreach (System.Collections.DictionaryEntry keyValue in this) {
                current = (string)keyValue.Value;
                // string.Compare here is culture-sensitive text comparison, not numeric, so the
                // result follows the formatted strings' order.
                if (string.Compare((string)lowest, current) > 0) {
                    lowest = current;
                }
            }
            System.Web.HttpRequest request = System.Web.HttpContext.Current
                .Request;
            return this[request.UserHostAddress] == (string)lowest;
        }
    }
    /// <summary>
    /// Hashtable whose Get and Set each lock SyncRoot, so a single read or write does not overlap
    /// another locked access.
    /// </summary>
    [System.Reflection.DefaultMemberAttribute("Item")]
    internal class Html32TextWriter : System.Collections.Hashtable {
        [System.Runtime.CompilerServices.SpecialName]
        public object Get(object index) {
            object result = null;
            object obj = SyncRoot;
            lock (obj) {
                result = (object)base[index];
            }
            return result;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public void Set(object index, object value) {
            lock (SyncRoot) {
                base[index] = value;
            }
        }
    }
    /// <summary>
    /// Buffers every write in a MemoryStream; the wrapped stream receives nothing until Close.
    /// </summary>
    internal class HtmlStream : Stream {
        public HtmlStream(Stream stream) {
            target = stream;
            buffer = new MemoryStream();
        }
        /// <summary>
        /// The isClosed flag makes repeat calls no-ops. If writing to the target throws, the target
        /// is still closed, but the buffer stays open and isClosed stays false.
        /// </summary>
        public override void Close() {
            if (isClosed)
                return;
            try {                
                buffer.WriteTo(target);
                // The trailer is ASCII-encoded and written after the buffered content, so it
                // always comes last in the output.
                byte[] data = Encoding.ASCII.GetBytes(Module.a(
                    "Ù±ñf.ôAý¦øä½e6yë3Õâ¹fÿãc ×å:Ò¯faÞU<Æ¯7g", 2));
                target.Write(data, 0, data.Length);
                target.Flush();
            } finally {
                target.Close();
            }
            buffer.Close();
            isClosed = true;
            base.Close();
        }
        public override bool CanRead {
            get {
                return buffer.CanRead;
            }
        }
        public override bool CanSeek {
            get {
                return buffer.CanSeek;
            }
        }
        public override bool CanWrite {
            get {
                return buffer.CanWrite;
            }
        }
        /// <summary>
        /// Left empty because flushing to the target early would put data ahead of the final Close
        /// sequence.
        /// </summary>
        public override void Flush() {
        }
        public override long Length {
            get {
                return buffer.Length;
            }
        }
        public override long Position {
            get {
                return buffer.Position;
            }
            set {
                buffer.Position = value;
            }
        }
        /// <summary>
        /// Reading, seeking and length all act on the memory buffer, not on the wrapped stream.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count) {
            return this.buffer.Read(buffer, offset, count);
        }
        public override long Seek(long offset, SeekOrigin origin) {
            return buffer.Seek(offset, origin);
        }
        public override void SetLength(long value) {
            buffer.SetLength(value);
        }
        public override void Write(byte[] buffer, int offset, int count) {
            this.buffer.Write(buffer, offset, count);
        }
        Stream target;
        MemoryStream buffer;
        /// <summary>
        /// Set only after a Close that finishes without an exception.
        /// </summary>
        bool isClosed = false;
    }
}
