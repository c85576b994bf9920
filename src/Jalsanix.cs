/*
 * Two HTML writers, one based on HtmlTextWriter and one on Html32TextWriter, share the same logic.
 * The custom "loadingenabled" and "loading" attributes go into pending fields instead of being
 * written, and the Id is recorded while still being passed through. Each begin tag hands that
 * pending state to the builder and then resets it. End tags also go to the builder, while the two
 * Render methods call the base writer's begin and end tag output directly.
 */
using System;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Jalsanix
{
internal class DESCryptoServiceProvider : HtmlTextWriter, LicenseManager
{
private StringBuilder builder;

/// <summary>
/// Pending state for the next begin tag; these defaults are restored after each one, so the
/// attributes apply to a single element only.
/// </summary>
private string elementId = null;
private bool showLoading = true;
private LoadingType loadingType = LoadingType.None;

public DESCryptoServiceProvider(System.IO.TextWriter writer, 
	StringBuilder builder)
	: base(writer) 
{
	this.builder = builder;
}

public override void AddAttribute(string name, string value)
{
	if (string.Compare(name, "loadingenabled", true) == 0)
	{
		// Only a case-insensitive "false" turns loading off; any other value, such as "true" or
		// "no", leaves it unchanged, and the attribute is never written.
		if (string.Compare(value, "false", true) == 0)
		{
			showLoading = false;
		}
		return;
	}
	if (string.Compare(name, "loading", true) == 0)
	{
		string v = value.ToLower(System.Globalization.CultureInfo.InvariantCulture);
		if (v == "container")
		{
			loadingType = LoadingType.ParentPanel;
			return;
		}
		if (v == "static")
		{
			loadingType = LoadingType.Static;
			return;
		}
		if (v == "mouse")
		{
			loadingType = LoadingType.TrackMouse;
			return;
		}
		// An unrecognized value such as "spinner" resets to None rather than keeping an earlier
		// setting.
		loadingType = LoadingType.None;
		return;
	}
	base.AddAttribute(name, value);
}

public override void AddAttribute(HtmlTextWriterAttribute key, string value)
{
	if (key == HtmlTextWriterAttribute.Id)
	{
		elementId = value;
	}
	base.AddAttribute(key, value);
}

public override void RenderBeginTag(HtmlTextWriterTag tagKey)
{
	builder.RenderBeginTag(this, elementId, tagKey, showLoading, loadingType);
	
	elementId = null;
	showLoading = true;
	loadingType = LoadingType.None;
}
public void Render(HtmlTextWriterTag tagKey)
{
	// Calls the base begin tag directly, skipping the override, so no builder call or state reset
	// happens here.
	base.RenderBeginTag(tagKey);
}
public override void RenderEndTag()
{
	builder.RenderEndTag(this);
}
public void Render()
{
	base.RenderEndTag();
}
}


internal class LicenseException : System.Web.UI.Html32TextWriter, LicenseManager
{
private StringBuilder builder;

private string elementId = null;
private bool showLoading = true;
private LoadingType loadingType = LoadingType.None;

public LicenseException(System.IO.TextWriter writer, 
	StringBuilder builder)
	: base(writer) 
{
	this.builder = builder;
}

/// <summary>
/// This is the same attribute handling as the HtmlTextWriter-based class; only the base writer
/// differs.
/// </summary>
public override void AddAttribute(string name, string value)
{
	if (string.Compare(name, "loadingenabled", true) == 0)
	{
		if (string.Compare(value, "false", true) == 0)
		{
			showLoading = false;
		}
		return;
	}
	if (string.Compare(name, "loading", true) == 0)
	{
		string v = value.ToLower(System.Globalization.CultureInfo.InvariantCulture);
		if (v == "container")
		{
			loadingType = LoadingType.ParentPanel;
			return;
		}
		if (v == "static")
		{
			loadingType = LoadingType.Static;
			return;
		}
		if (v == "mouse")
		{
			loadingType = LoadingType.TrackMouse;
			return;
		}
		loadingType = LoadingType.None;
		return;
	}
	base.AddAttribute(name, value);
}

public override void AddAttribute(HtmlTextWriterAttribute key, string value)
{
	if (key == HtmlTextWriterAttribute.Id)
	{
		elementId = value;
	}
	base.AddAttribute(key, value);
}
public override void RenderBeginTag(HtmlTextWriterTag tagKey)
{
	builder.RenderBeginTag(this, elementId, tagKey, showLoading, loadingType);
	
	elementId = null;
	showLoading = true;
	loadingType = LoadingType.None;
}
public void Render(HtmlTextWriterTag tagKey)
{
	base.RenderBeginTag(tagKey);
}
public override void RenderEndTag()
{
	builder.RenderEndTag(this);
}
public void Render()
{
	base.RenderEndTag();
}
}
}
