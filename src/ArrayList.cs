/*
 * Checks the configuration section once per process and serves two cached script bodies: a core
 * script taken from FilteredPanel.Render and checked against header patterns, and an update script
 * read from an embedded manifest resource. Each body is built lazily under syncRoot with
 * double-checked locking and stored with a compressed copy and two quoted tags built from its hash
 * code and length. HandleScriptRequest matches a request by type and by path or parameter, then
 * writes the compressed or plain body depending on a request header and the ResponseCompression
 * setting, and ends the response. Its result is stored in HttpContext.Items, so a second call
 * within the same request returns it directly.
 */
using System;
using System.Collections;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;

namespace Jalsanix {
	internal class ArrayList {
		/// <summary>
		/// Matched against the end of the upper-cased request path, or compared exactly with a
		/// request parameter, to select the core script.
		/// </summary>
		internal static readonly string CoreScriptPath = Module.a("", 13);
		internal static readonly string UpdateScriptPath = Module.a("", 13);
		/// <summary>
		/// Any non-null object works here; only its presence in application state is tested.
		/// </summary>
		private static readonly object applicationMarker = new object();
		private static readonly string applicationKey = Module.a("", 13);
		/// <summary>
		/// Non-null only after validation has passed, which lets later calls skip the lock.
		/// </summary>
		private static string validatedConfig = null;
		/// <summary>
		/// Volatile because it is read outside the lock as the test for whether the body and its
		/// tags are ready.
		/// </summary>
		private static volatile string updateScript = null;
		private static string updateScriptTag = null;
		private static volatile string coreScript = null;
		private static string coreScriptTag = null;
		private static byte[] updateScriptCompressed = null;
		private static string updateScriptCompressedTag = null;
		private static byte[] coreScriptCompressed = null;
		private static string coreScriptCompressedTag = null;
		/// <summary>
		/// Shared by config validation and both script builds, so only one of them runs at a time.
		/// </summary>
		private static object syncRoot = new object();
		/// <summary>
		/// The object's identity is the per-request Items key, so no string key can collide with
		/// it.
		/// </summary>
		private static object handledKey = new object();

		internal static bool IsInitialized(HttpApplication application) {
			return application.Application[applicationKey] != null;
		}

		internal static void Initialize(HttpApplication application) {
			if (application.Application[applicationKey] == null) {
				application.Application[applicationKey] = applicationMarker;
			}
			// Fast path once a previous call has validated the section.
			if (validatedConfig != null) {
				return;
			}
			lock (syncRoot) {
				// Checked again under the lock because another thread may have finished validation
				// while this one waited.
				if (validatedConfig != null) {
					return;
				}
				// A null section passes. Otherwise each key must be one of the three allowed keys
				// or appear in Processor.panelKeys. The first other key throws a
				// ConfigurationException naming it, and validatedConfig stays null, so the next
				// call validates again.
				IDictionary section = Processor.ConfigSection;
				if (section != null) {
					string[] allowedKeys = new string[3];
					allowedKeys[0] = Module.a("", 10);
					allowedKeys[1] = Module.a("", 10);
					allowedKeys[2] = Module.a("", 10);
					foreach (string key in section.Keys) {
						if (Array.IndexOf(allowedKeys, key) >= 0) {
							continue;
						}
						if (Array.IndexOf(Processor.panelKeys, key) >= 0) {
							continue;
						}
						throw new ConfigurationException(Module.a("", 10) + key);
					}
				}
				validatedConfig = Module.a("", 10);
			}
		}

		/// <summary>
		/// Starts at 5383 and, for each character, multiplies by 33 and then XORs in the character
		/// code. In an unchecked context overflow wraps. An empty string returns 5383, and "A"
		/// gives 5383*33 = 177639, then 177639 ^ 65 = 177574.
		/// </summary>
		internal static int Render(string value) {
			int hash = 5383;
			for (int i = 0; i < value.Length; i++) {
				hash *= 33;
				hash ^= value[i];
			}
			return hash;
		}

		internal static bool HandleScriptRequest() {
			return HandleScriptRequest(HttpContext.Current);
		}

		/// <summary>
		/// Sets the key from FilteredPanel.OnPreRender, uses whatever IV the provider already
		/// holds, and decrypts the bytes from FilteredPanel.Render into memory. FlushFinalBlock
		/// processes the last block and its padding before the buffer is copied out.
		/// </summary>
		internal static byte[] Render(System.Security.Cryptography.DESCryptoServiceProvider provider) {
			byte[] result = null;
			provider.Key = FilteredPanel.OnPreRender();
			using (ICryptoTransform decryptor = provider.CreateDecryptor()) {
				using (MemoryStream output = new MemoryStream()) {
					using (CryptoStream crypto = new CryptoStream(output, decryptor, CryptoStreamMode.Write)) {
						crypto.Write(FilteredPanel.Render(), 0, FilteredPanel.Render().Length);
						crypto.FlushFinalBlock();
						result = output.ToArray();
						crypto.Close();
					}
				}
			}
			return result;
		}

		internal static bool HandleScriptRequest(HttpContext context) {
			// A stored result for this request is returned without touching the response again.
			if (context.Items[handledKey] != null) {
				return (bool)context.Items[handledKey];
			}
			bool handled = false;
			// The path is upper-cased with the invariant culture before EndsWith, while the
			// parameter is compared exactly as sent.
			if (context.Request.RequestType == Module.a("", 7)
				&& (context.Request.Url.AbsolutePath.ToUpper(CultureInfo.InvariantCulture).EndsWith(CoreScriptPath)
					|| context.Request.Params[Module.a("", 7)] == CoreScriptPath)) {
				if (coreScript == null) {
					lock (syncRoot) {
						if (coreScript == null) {
							// The resource is decoded as ASCII and must begin with the expected
							// prefix before any other processing.
							string script = Encoding.ASCII.GetString(FilteredPanel.Render());
							if (!script.StartsWith(Module.a("", 7))) {
								throw new ApplicationException(Module.a("", 7));
							}
							// Only when ShowAdvisor is off, the header pattern must match. Its
							// named group supplies a marker, the header is cut out, marker-based
							// sections and a cleanup pattern are removed, and any leftover marker
							// or token throws. The thrown message quotes up to 50 characters from
							// the hit, limited by the text that remains: at index 100 of a
							// 120-character script it quotes 20.
							if (!(bool)Processor.GetConfigValue(Processor.InternalPanel.ShowAdvisor, (string)null, (IDictionary)null)) {
								System.Text.RegularExpressions.Regex headerRegex = new System.Text.RegularExpressions.Regex(Module.a("", 7), RegexOptions.Singleline | RegexOptions.CultureInvariant);
								System.Text.RegularExpressions.Match header = headerRegex.Match(script);
								if (header == null || !header.Success) {
									throw new ApplicationException(Module.a("", 7));
								}
								string marker = header.Groups[Module.a("", 7)].Value;
								if (marker == null) {
									throw new ApplicationException(Module.a("", 7));
								}
								script = script.Remove(header.Index, header.Length);
								System.Text.RegularExpressions.Regex markerRegex = new System.Text.RegularExpressions.Regex(marker + Module.a("", 7), RegexOptions.Singleline);
								script = markerRegex.Replace(script, "");
								System.Text.RegularExpressions.Regex cleanupRegex = new System.Text.RegularExpressions.Regex(Module.a("", 7), RegexOptions.Singleline | RegexOptions.CultureInvariant);
								script = cleanupRegex.Replace(script, "");
								if (script.IndexOf(marker) >= 0) {
									throw new ApplicationException(Module.a("", 7) + script.Substring(script.IndexOf(marker), Math.Min(50, script.Length - script.IndexOf(marker))));
								}
								if (script.IndexOf(Module.a("", 7)) >= 0) {
									throw new ApplicationException(Module.a("", 7) + script.Substring(script.IndexOf(Module.a("", 7)), Math.Min(50, script.Length - script.IndexOf(Module.a("", 7)))));
								}
							}
							// The compressed copy and both tags come from the final, filtered
							// script, so they describe exactly what is sent.
							coreScriptCompressed = StringBuilder.Compress(Encoding.ASCII.GetBytes(script));
							string version = script.GetHashCode().ToString() + Module.a("", 7) + script.Length.ToString();
							coreScriptTag = "\"" + Module.a("", 7) + version + "\"";
							coreScriptCompressedTag = "\"" + Module.a("", 7) + version + "\"";
							// Assigned last, so a thread that sees a non-null coreScript outside
							// the lock also finds the compressed bytes and tags already set.
							coreScript = script;
						}
					}
				}
				handled = true;
				context.Response.ContentType = Module.a("", 7);
				context.Response.Charset = Module.a("", 7);
				// The compressed body is chosen only when the header contains the expected token
				// and ResponseCompression is on. An extra header is then added alongside the
				// compressed tag.
				string headerValue = context.Request.Headers.Get(Module.a("", 7));
				if (headerValue != null && headerValue.IndexOf(Module.a("", 7)) >= 0
					&& (bool)Processor.GetConfigValue(Processor.InternalPanel.ResponseCompression, (string)null, (IDictionary)null)) {
					context.Response.AddHeader(Module.a("", 7), coreScriptCompressedTag);
					context.Response.AddHeader(Module.a("", 7), Module.a("", 7));
					context.Response.BinaryWrite(coreScriptCompressed);
				} else {
					context.Response.AddHeader(Module.a("", 7), coreScriptTag);
					context.Response.Write(coreScript);
				}
				// Ends the response so nothing else is written after the script.
				context.Response.End();
			} else if (context.Request.RequestType == Module.a("", 7)
				&& (context.Request.Url.AbsolutePath.ToUpper(CultureInfo.InvariantCulture).EndsWith(UpdateScriptPath)
					|| context.Request.Params[Module.a("", 7)] == UpdateScriptPath)) {
				// Same lazy, double-checked build as the core script, but the body comes
				// unfiltered from a manifest resource.
				if (updateScript == null) {
					lock (syncRoot) {
						if (updateScript == null) {
							string resourceName = Module.a("", 7);
							ManifestResourceInfo info = Assembly.GetExecutingAssembly().GetManifestResourceInfo(resourceName);
							// A missing resource throws before any stream is opened.
							if (info == null) {
								throw new ApplicationException(Module.a("", 7));
							}
							string script = "";
							using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName)) {
								using (StreamReader reader = new StreamReader(stream)) {
									script = reader.ReadToEnd();
								}
							}
							// The resource text is read with StreamReader's default decoding and
							// then turned into ASCII bytes for compression.
							updateScriptCompressed = StringBuilder.Compress(Encoding.ASCII.GetBytes(script));
							string version = script.GetHashCode().ToString() + Module.a("", 7) + script.Length.ToString();
							updateScriptTag = "\"" + Module.a("", 7) + version + "\"";
							updateScriptCompressedTag = "\"" + Module.a("", 7) + version + "\"";
							updateScript = script;
						}
					}
				}
				handled = true;
				context.Response.ContentType = Module.a("", 7);
				context.Response.Charset = Module.a("", 7);
				string headerValue = context.Request.Headers.Get(Module.a("", 7));
				if (headerValue != null && headerValue.IndexOf(Module.a("", 7)) >= 0
					&& (bool)Processor.GetConfigValue(Processor.InternalPanel.ResponseCompression, (string)null, (IDictionary)null)) {
					context.Response.AddHeader(Module.a("", 7), updateScriptCompressedTag);
					context.Response.AddHeader(Module.a("", 7), Module.a("", 7));
					context.Response.BinaryWrite(updateScriptCompressed);
				} else {
					context.Response.AddHeader(Module.a("", 7), updateScriptTag);
					context.Response.Write(updateScript);
				}
				context.Response.End();
			}
			// When neither script matches, the false result is stored so later calls in this
			// request return early.
			context.Items[handledKey] = handled;
			return handled;
		}
	}
}
