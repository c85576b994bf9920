using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Web;
using Xunit;

namespace Jalsanix.Tests
{
	using System.Text.RegularExpressions;

	/// <summary>
	/// Starts the example and the test sites with the README's start script (example/run), each on its
	/// own port, and stops them after the tests.
	/// </summary>
	public sealed class Sites : IDisposable
	{
		public const string Example = "http://127.0.0.1:18080/", Site = "http://127.0.0.1:18081/",
			Bare = "http://127.0.0.1:18082/", BadConfig = "http://127.0.0.1:18083/";

		private readonly List<Process> servers = new List<Process>();

		public Sites()
		{
			string root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
			Start(root, Example, "example");
			Start(root, Site, "tests/site");
			Start(root, Bare, "tests/bare");
			Start(root, BadConfig, "tests/badconfig");
		}

		private void Start(string root, string url, string folder)
		{
			ProcessStartInfo info = new ProcessStartInfo("bash", "example/run " + new Uri(url).Port + " " + folder);
			info.WorkingDirectory = root;
			info.UseShellExecute = false;
			info.RedirectStandardOutput = info.RedirectStandardError = true;
			Process server = Process.Start(info);
			server.OutputDataReceived += delegate { };
			server.ErrorDataReceived += delegate { };
			server.BeginOutputReadLine();
			server.BeginErrorReadLine();
			servers.Add(server);
			using (HttpClient client = new HttpClient())
			{
				for (DateTime end = DateTime.Now.AddMinutes(2); ; Thread.Sleep(300))
				{
					try
					{
						client.GetAsync(url).Result.Dispose();
						return;
					}
					catch (AggregateException) when (DateTime.Now < end && !server.HasExited)
					{
					}
				}
			}
		}

		public void Dispose()
		{
			foreach (Process server in servers)
			{
				Process.Start("kill", "-TERM " + server.Id).WaitForExit();
				server.WaitForExit(10000);
			}
		}
	}

	[CollectionDefinition("Sites")]
	public class SitesCollection : ICollectionFixture<Sites>
	{
	}

	/// <summary>
	/// A user's browser: keeps its cookies and posts a page's form back with its hidden fields.
	/// </summary>
	public sealed class Browser : IDisposable
	{
		public const string Chrome = "Mozilla/5.0 (X11; Linux x86_64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/120.0 Safari/537.36";

		private readonly HttpClient client = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() });

		public HttpResponseMessage Response;
		public string Text;

		public string Get(string url, string header = null, string value = null)
		{
			HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, url);
			if (header != null)
				request.Headers.TryAddWithoutValidation(header, value);
			return Send(request);
		}

		/// <summary>
		/// Posts the last page's hidden fields (those with a name, as a browser does) and the given fields.
		/// </summary>
		public string Post(string url, params string[] fields)
		{
			Dictionary<string, string> form = new Dictionary<string, string>();
			foreach (Match input in Regex.Matches(Text, "<input type=\"hidden\" name=\"([^\"]+)\" id=\"[^\"]*\" value=\"([^\"]*)\""))
				form[input.Groups[1].Value] = HttpUtility.HtmlDecode(input.Groups[2].Value);
			for (int i = 0; i < fields.Length; i += 2)
				form[fields[i]] = fields[i + 1];
			return Send(new HttpRequestMessage(HttpMethod.Post, url) { Content = new FormUrlEncodedContent(form) });
		}

		private string Send(HttpRequestMessage request)
		{
			request.Headers.TryAddWithoutValidation("User-Agent", Chrome);
			Response = client.SendAsync(request).Result;
			Text = Response.Content.ReadAsStringAsync().Result;
			return Text;
		}

		/// <summary>
		/// The state id in the page's hidden state field (whose name is a hidden string).
		/// </summary>
		public string StateId
		{
			get { return Regex.Match(Text, "<input type=\"hidden\" name=\"\" id=\"\" value=\"(\\d+)\"").Groups[1].Value; }
		}

		public void Dispose()
		{
			client.Dispose();
		}
	}
}
