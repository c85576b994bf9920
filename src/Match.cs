/*
 * Holds precompiled regular expressions for finding script tags and body boundaries in HTML, and a
 * routine that appends a percent-escaped copy of a string to a StringBuilder.
 */
using System;
using System.Security.Cryptography;
using System.Resources;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;

namespace Jalsanix {
	internal class Match {
		/// <summary>
		/// The pattern is a lookahead, so each match is zero-length at a "&gt;" directly followed
		/// by a script tag whose src ends in update.js, optionally with version digits after &amp;
		/// or &amp;amp;. Group 1 holds that tag text.
		/// </summary>
		public static readonly System.Text.RegularExpressions.Regex UpdateScriptTag = new System.Text.RegularExpressions.Regex("(?i:(?=>((<script[^>]+src=[\"]{0,1}[^>\"]*update\\.js(&(amp;){0,1}version=\\d+){0,1}.+?(</script>|/>)))))", RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Singleline);
		/// <summary>
		/// A zero-length lookahead before a script tag whose src contains jsfw?ajx=, optionally
		/// followed by var= parameters.
		/// </summary>
		public static readonly System.Text.RegularExpressions.Regex OnPreRender = new System.Text.RegularExpressions.Regex("(?i:(?=(<script[^>]+src=[\"]{0,1}([^>\"]*?jsfw\\?ajx\\=.+?[^/]).+?(&(amp;){0,1}var=.+?)*(</script>|/>))))", RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Singleline);
		/// <summary>
		/// Unlike the two above, this one consumes text from "=" through update.js and the closing
		/// "&gt;&lt;/script&gt;.
		/// </summary>
		public static readonly System.Text.RegularExpressions.Regex GetTextWriterWrapper = new System.Text.RegularExpressions.Regex("(?i:(=(.+?(update\\.js(&(amp;){0,1}version=\\d+){0,1}))\"></script>))", RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Singleline);
		public static readonly System.Text.RegularExpressions.Regex BodyStart = new System.Text.RegularExpressions.Regex("<body[^>]*>", RegexOptions.IgnoreCase);
		public static readonly System.Text.RegularExpressions.Regex BodyEnd = new System.Text.RegularExpressions.Regex("</body>", RegexOptions.IgnoreCase);
		public static readonly System.Text.RegularExpressions.Regex Instance = new System.Text.RegularExpressions.Regex(Module.a("", 16), RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Singleline);

		/// <summary>
		/// Letters, digits and . _ - + * @ / are copied unchanged. Other characters below 0x100
		/// become %XX, and the rest become %uXXXX with four hex digits. For example, a space gives
		/// %20, é (0xE9) gives %E9, and € (0x20AC) gives %u20AC. A null argument throws before
		/// anything is appended.
		/// </summary>
		public static void Render(System.Text.StringBuilder sb, string value) {
			string hexDigits;
			if (value == null) {
				throw new ArgumentNullException("value");
			}
			if (sb == null) {
				throw new ArgumentNullException("sb");
			}
			hexDigits = "0123456789ABCDEF";
			int length = value.Length;
			// Starts at -1 and increments inside the condition, so i runs from 0 to length - 1.
			for (int i = -1; (i = i + 1) < length; ) {
				char ch = value[i];
				int code = ch;
				if ((((('a' <= code) && (code <= 'z')) || (('A' <= code) && (code <= 'Z'))) || (('0' <= code) && (code <= '9'))) || ((((ch == '.') || (ch == '_')) || (ch == '-')) || (ch == '+') || (ch == '*') || (ch == '@') || (ch == '/'))) {
					sb.Append(ch);
					continue;
				}
				sb.Append('%');
				if (code < 0x100) {
					sb.Append(hexDigits[code / 0x10]);
					sb.Append(hexDigits[code % 0x10]);
					continue;
				}
				sb.Append('u');
				sb.Append(hexDigits[(code >> 12) % 0x10]);
				sb.Append(hexDigits[(code >> 8) % 0x10]);
				sb.Append(hexDigits[(code >> 4) % 0x10]);
				sb.Append(hexDigits[code % 0x10]);
			}
		}
	}
	internal interface EntityConverter {
		int RegisterAjaxUpdateScript();
		IComparable RegisterAjaxUpdateScript(int index);
	}
}
