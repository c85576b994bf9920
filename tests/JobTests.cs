/*
 * Drives the running sites through a Browser and checks their HTML, status codes, headers and
 * bodies. Each test opens its own Browser, so cookies and the last page text carry over only
 * between that test's own requests. Post takes its hidden fields from that text, and StateId reads
 * the state id from it. Every test in the Sites collection shares the sites that Sites starts on
 * fixed ports.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using Xunit;

namespace Jalsanix.Tests
{
	/// <summary>
	/// Each job of the library, run as a site uses it, over HTTP.
	/// </summary>
	[Collection("Sites")]
	public class JobTests
	{
		[Fact]
		public void ExamplePageRendersThroughTheProcessorAndPostsBack()
		{
			using (Browser browser = new Browser())
			{
				string page = browser.Get(Sites.Example + "Default.aspx");
				Assert.Equal(HttpStatusCode.OK, browser.Response.StatusCode);
				Assert.Contains("<div id=\"FirstPanel\">", page);
				Assert.Contains("<div id=\"SecondPanel\">", page);
				// StateId reads whatever page was received last, so the id is saved before the
				// post replaces Browser.Text; the postback page must then carry a different id.
				string stateId = browser.StateId;
				Assert.NotEmpty(stateId);

				page = browser.Post(Sites.Example + "Default.aspx", "FirstButton", "First");
				Assert.Contains("First clicked at", page);
				Assert.Contains("Second not clicked", page);
				Assert.NotEqual(stateId, browser.StateId);
			}
		}

		[Fact]
		public void PostBackWithTheStateIdIsAnsweredWithThePagesLines()
		{
			using (Browser browser = new Browser())
			{
				Assert.Contains("<span id=\"Result\">Waiting</span>", browser.Get(Sites.Site + "Init.aspx?writer=site"));
				// Post sends back the hidden fields of the last page received, so this plain Get
				// sets up the form for the next Post.
				browser.Get(Sites.Site + "Init.aspx");
				string page = browser.Post(Sites.Site + "Init.aspx", "Post", "Post");
				Assert.Contains("<span id=\"Result\">Posted</span>", page);

				// A field with an empty name, carrying the state id, gets an answer that is not a
				// full page but lines, each URL-escaped, so each line is unescaped before it is
				// searched.
				string answer = browser.Post(Sites.Site + "Init.aspx", "", browser.StateId);
				Assert.DoesNotContain("<html", answer);
				Assert.Contains(answer.Split('\n'), line => Uri.UnescapeDataString(line).Contains("<span id=\"Result\">Posted</span>"));
			}
		}

		[Fact]
		public void AnswerCarriesThePagesScriptsFocusAndContentEdits()
		{
			using (Browser browser = new Browser())
			{
				browser.Get(Sites.Site + "Answer.aspx");
				// Two field pairs are sent: Name, and the empty-named field with the state id. The
				// whole answer is unescaped at once, so the checks see its script call and focus
				// call as plain text.
				string answer = Uri.UnescapeDataString(browser.Post(Sites.Site + "Answer.aspx", "Name", "Ada", "", browser.StateId));
				Assert.Contains("<span id=\"Result\">Answer for you: thanks Ada</span>", answer);
				Assert.Contains("greet('Ada')", answer);
				Assert.Contains("aux.setFocus('Name')", answer);
			}
		}

		[Fact]
		public void WithoutApplicationInitThePageFails()
		{
			using (Browser browser = new Browser())
			{
				string page = browser.Get(Sites.Bare + "Default.aspx");
				Assert.Equal(HttpStatusCode.InternalServerError, browser.Response.StatusCode);
				Assert.Contains("Jalsanix can not handle the page on postback", page);
			}
		}

		[Fact]
		public void ConfigSectionGivesTheDefaultsAndCodeSettingsPersist()
		{
			using (Browser browser = new Browser())
			{
				// The first request shows the section's defaults and the second sets new values
				// from code. The post carries no set query, yet it still shows 9 Disabled True.
				Assert.Contains("<span id=\"Values\">7 Disabled False</span>", browser.Get(Sites.Site + "config/Settings.aspx"));
				Assert.Contains("<span id=\"Values\">9 Disabled True</span>", browser.Get(Sites.Site + "config/Settings.aspx?set=1"));
				Assert.Contains("<span id=\"Values\">9 Disabled True</span>", browser.Post(Sites.Site + "config/Settings.aspx", "Post", "Post"));
			}
		}

		[Fact]
		public void AnAttributeThatIsNoSettingFailsTheRequest()
		{
			using (Browser browser = new Browser())
			{
				string page = browser.Get(Sites.BadConfig + "Default.aspx");
				Assert.Equal(HttpStatusCode.InternalServerError, browser.Response.StatusCode);
				Assert.Contains("System.Configuration.ConfigurationException", page);
				Assert.Contains("<h2 class=\"exceptionMessage\">Bogus</h2>", page);
			}
		}

		[Fact]
		public void AnswerIsCompressedWhenTheClientAsks()
		{
			using (Browser browser = new Browser())
			{
				browser.Get(Sites.Site + "Init.aspx", "DoubleScriptFilesChecked", "true");
				Assert.Equal("application/x-gzip-script, text/javascript; charset=UTF-8", browser.Response.Content.Headers.GetValues("Content-Type").Single());
				Assert.Equal("V2", browser.Response.Headers.GetValues("X-Jalsanix").Single());
				// Browser.Text already holds this body decoded as a string, so the raw bytes are
				// read again and inflated with GZipStream before the page inside is checked.
				byte[] body = browser.Response.Content.ReadAsByteArrayAsync().Result;
				using (StreamReader reader = new StreamReader(new GZipStream(new MemoryStream(body), CompressionMode.Decompress)))
					Assert.Contains("<span id=\"Result\">Waiting</span>", reader.ReadToEnd());

				// The same header does not compress every answer: the settings page comes back as
				// text/html.
				string plain = browser.Get(Sites.Site + "config/Settings.aspx", "DoubleScriptFilesChecked", "true");
				Assert.Equal("text/html", browser.Response.Content.Headers.ContentType.MediaType);
				Assert.Contains("<span id=\"Values\">", plain);
			}
		}

		[Fact]
		public void CompressedViewStateKeepsALargeStateThroughTwoPostBacks()
		{
			using (Browser browser = new Browser())
			{
				string url = Sites.Site + "ViewState.aspx?size=40000";
				// Each Post sends back the hidden fields of the page before it, so the second
				// postback carries the large state that the first one wrote. The last page must
				// contain a field named __ZIPSTATE.
				browser.Get(url);
				browser.Post(url, "Post", "Post");
				Assert.Contains("<span id=\"Result\">1 intact</span>", browser.Text);
				browser.Post(url, "Post", "Post");
				Assert.Contains("<span id=\"Result\">2 intact</span>", browser.Text);
				Assert.Contains("name=\"__ZIPSTATE\"", browser.Text);
			}
		}

		[Fact]
		public void PostBackToTheProcessorRaisesTimerElapsed()
		{
			using (Browser browser = new Browser())
			{
				browser.Get(Sites.Site + "Init.aspx");
				string page = browser.Post(Sites.Site + "Init.aspx", "__EVENTTARGET", "JalsanixProcessor");
				Assert.Contains("<span id=\"Result\">Timer elapsed</span>", page);
			}
		}

		[Fact]
		public void PostProcessingFollowsItsLevel()
		{
			using (Browser browser = new Browser())
			{
				// Each level is checked by the markup it leaves. EliminateSubmitBehavior drops
				// Page_Validators. AutoPostBack wraps the checkbox's onclick and the list's
				// onchange in setTimeout. Disabled keeps the validators and adds neither postback.
				string page = browser.Get(Sites.Site + "PostProcessing.aspx?level=EliminateSubmitBehavior");
				Assert.DoesNotContain("Page_Validators", page);

				page = browser.Get(Sites.Site + "PostProcessing.aspx?level=AutoPostBack");
				Assert.Contains("id=\"Check\" type=\"checkbox\" name=\"Check\" onclick=\"setTimeout(&#39;__doPostBack(\\&#39;Check\\&#39;", page);
				Assert.Contains("name=\"List\" onchange=\"setTimeout(&#39;__doPostBack(\\&#39;List\\&#39;", page);

				page = browser.Get(Sites.Site + "PostProcessing.aspx?level=Disabled");
				Assert.Contains("Page_Validators", page);
				Assert.DoesNotContain("__doPostBack(\\&#39;Check", page);
				Assert.DoesNotContain("__doPostBack(\\&#39;List", page);
			}
		}

		[Fact]
		public void ForceFocusScriptRendersTheFocusScript()
		{
			using (Browser browser = new Browser())
			{
				Assert.Contains("function WebForm_TextBoxKeyHandler", browser.Get(Sites.Site + "Focus.aspx"));
				Assert.DoesNotContain("WebForm_TextBoxKeyHandler", browser.Get(Sites.Site + "Focus.aspx?force=false"));
			}
		}

		[Fact]
		public void PanelsAreTrackedWithTheirSettingsAndTheWriterConsumesThem()
		{
			using (Browser browser = new Browser())
			{
				string page = browser.Get(Sites.Site + "Panels.aspx");
				// The page's own comment reports the panel's settings, while the panel's div must
				// carry no attribute text containing loading.
				Assert.Contains("<!--tracked False TrackMouse True-->", page);
				Assert.Matches("<div id=\"TrackPanel\"[^>]*>", page);
				Assert.DoesNotMatch("<div id=\"TrackPanel\"[^>]*loading", page);
			}
		}
	}
}
