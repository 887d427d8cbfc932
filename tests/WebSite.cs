/*
 * Drives a Web Forms site over HTTP for tests, acting as a browser that keeps one cookie container
 * across all requests. Every request goes through Send, which stores the final URL and HTML of
 * each non-JSON reply. Post, PostBack and PostBackLink rebuild the current page's form from that
 * HTML and post it back to that URL, so a page must be fetched before it is posted. FullName turns
 * short control IDs into the full names the page renders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

// A browser for the tests: keeps the cookies, and posts a Web Forms page back with all its fields.
public class WebSite
{
    public static readonly string Root = "http://127.0.0.1:" + (Environment.GetEnvironmentVariable("SITE_PORT") ?? "8080") + "/";
    /// <summary>
    /// Shared by every request, so session and login cookies carry from one call to the next.
    /// </summary>
    private readonly CookieContainer cookies = new CookieContainer();
    public string Html { get; private set; }
    public string Url { get; private set; }

    public static string NewUserName()
    {
        // The letter u plus the first 12 hex digits of a new GUID, 13 characters in all.
        return "u" + Guid.NewGuid().ToString("N").Substring(0, 12);
    }

    // A new user, registered and logged in.
    public static WebSite NewUser(string password, out string user)
    {
        WebSite site = new WebSite();
        user = NewUserName();
        site.Register(user, password);
        // Register leaves the site on whatever page registration returns; LogIn fetches Login.aspx
        // itself unless that is already the current page.
        site.LogIn(user, password);
        return site;
    }

    // Registers through Registration.aspx; the email is the user name's unless given.
    public string Register(string user, string password, string email = null, string referalCode = "")
    {
        Get("Registration.aspx");
        return Post("Usernametxt", user, "firstnametxt", "Test", "lastnametxt", "Player", "passwordtxt", password,
            "confirmpwdtxt", password, "emailtxt", email ?? user + "@example.com", "contacttxt", "91234567",
            "Occupationtxt", "Trader", "companytxt", "Forex", "ReferalCodeBox", referalCode, "Button1", "Register");
    }

    public string LogIn(string user, string password)
    {
        // Reuses the current page when it is already the login page, for example after a redirect
        // there, so its own view state is posted.
        if (Url == null || !Url.Contains("Login.aspx")) Get("Login.aspx");
        return Post("Login1$UserName", user, "Login1$Password", password, "Login1$LoginButton", "Log In");
    }

    // Drops the session cookie, as when the session expires; the login cookie stays.
    public void ForgetSession()
    {
        // Only the cookie named ASP.NET_SessionId is marked expired; other cookies, such as the
        // login one, are left alone.
        foreach (Cookie cookie in cookies.GetCookies(new Uri(Root))) if (cookie.Name == "ASP.NET_SessionId") cookie.Expired = true;
    }

    public string Get(string page)
    {
        return Send(page, null, null);
    }

    // Posts the current page back: its own fields, then the given ones by control ID ("Button1", "value", ...);
    // an ID given again adds another value (the choices of a multiple-selection list box).
    public string Post(params string[] idsAndValues)
    {
        // Starts from the page's own fields so hidden state such as __VIEWSTATE is sent back.
        Dictionary<string, string> form = FormFields();
        List<KeyValuePair<string, string>> more = new List<KeyValuePair<string, string>>();
        HashSet<string> given = new HashSet<string>();
        // Arguments come in id, value pairs.
        for (int i = 0; i < idsAndValues.Length; i += 2)
        {
            string name = FullName(idsAndValues[i]);
            // The first value for a name replaces the page's value; later ones are appended, so
            // Post("List", "a", "List", "b") sends List=a&List=b.
            if (given.Add(name)) form[name] = idsAndValues[i + 1];
            else more.Add(new KeyValuePair<string, string>(name, idsAndValues[i + 1]));
        }
        // Uri.EscapeDataString writes a space as %20 rather than +.
        string body = string.Join("&", form.Concat(more).Select(f => Uri.EscapeDataString(f.Key) + "=" + Uri.EscapeDataString(f.Value)));
        // Posts to the URL of the last page loaded, as a form without an action would.
        return Send(Url, "application/x-www-form-urlencoded", body);
    }

    // Posts the current page back as a script would: __doPostBack(control, argument).
    public string PostBack(string id, string argument, params string[] idsAndValues)
    {
        string name = FullName(id);
        // These two pairs go in front, so they fill the page's __EVENTTARGET and __EVENTARGUMENT
        // fields before the caller's values.
        return Post(new[] { "__EVENTTARGET", name, "__EVENTARGUMENT", argument }.Concat(idsAndValues).ToArray());
    }

    // Clicks a link that posts back: <a href="javascript:__doPostBack('control','argument')">text</a>.
    public string PostBackLink(string text, params string[] idsAndValues)
    {
        // The quotes appear as &#39; because they are HTML-encoded inside the href, so the target
        // and argument can't contain an ampersand.
        Match link = Regex.Match(Html, "__doPostBack\\(&#39;([^&]*)&#39;,&#39;([^&]*)&#39;\\)\"[^>]*>" + Regex.Escape(text) + "<");
        return PostBack(link.Groups[1].Value, link.Groups[2].Value, idsAndValues);
    }

    public string PostJson(string page, string json)
    {
        return Send(page, "application/json; charset=utf-8", json);
    }

    public string FullName(string id)
    {
        // Names starting with two underscores are page-level fields and are used as given.
        if (id.StartsWith("__")) return id;
        // a field's name, or a control that only posts back by script (a GridView)
        Match m = Regex.Match(Html, "name=\"([^\"]*\\$" + Regex.Escape(id) + ")\"|__doPostBack\\(&#39;([^&]*\\$" + Regex.Escape(id) + ")&#39;");
        // Only one of the two groups takes part in a match, so joining them gives the one found,
        // e.g. Button1 may become ctl00$Main$Button1; an ID not found is returned unchanged.
        return m.Success ? m.Groups[1].Value + m.Groups[2].Value : id;
    }

    private Dictionary<string, string> FormFields()
    {
        Dictionary<string, string> form = new Dictionary<string, string>();
        // Follows what a browser submits: no buttons, since only the one clicked is added by the
        // caller, and no unchecked boxes.
        foreach (Match input in Regex.Matches(Html, "<input[^>]*>"))
        {
            string name = Attribute(input.Value, "name"), type = Attribute(input.Value, "type") ?? "text";
            if (name == null || type == "submit" || type == "image" || type == "button") continue;
            if ((type == "checkbox" || type == "radio") && !input.Value.Contains("checked")) continue;
            // A checked checkbox with no value attribute sends "on".
            form[name] = WebUtility.HtmlDecode(Attribute(input.Value, "value") ?? (type == "checkbox" ? "on" : ""));
        }
        foreach (Match select in Regex.Matches(Html, "<select[^>]*name=\"([^\"]*)\"[^>]*>(.*?)</select>", RegexOptions.Singleline))
        {
            // The selected attribute may come before or after value; a list with no selected
            // option sends nothing.
            Match option = Regex.Match(select.Groups[2].Value, "<option[^>]*selected[^>]*value=\"([^\"]*)\"|<option[^>]*value=\"([^\"]*)\"[^>]*selected");
            if (option.Success) form[select.Groups[1].Value] = WebUtility.HtmlDecode(option.Groups[1].Value + option.Groups[2].Value);
        }
        foreach (Match area in Regex.Matches(Html, "<textarea[^>]*name=\"([^\"]*)\"[^>]*>(.*?)</textarea>", RegexOptions.Singleline))
            form[area.Groups[1].Value] = WebUtility.HtmlDecode(area.Groups[2].Value.TrimStart('\r', '\n'));
        return form;
    }

    private static string Attribute(string tag, string name)
    {
        // Requires whitespace before the attribute so "name" does not match inside a name such as
        // data-name; only double-quoted values are read.
        Match m = Regex.Match(tag, "\\s" + name + "=\"([^\"]*)\"");
        return m.Success ? m.Groups[1].Value : null;
    }

    private string Send(string page, string contentType, string body)
    {
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(new Uri(new Uri(Root), page));
        request.CookieContainer = cookies;
        // 120 seconds, in milliseconds.
        request.Timeout = 120000;
        if (body != null)
        {
            request.Method = "POST";
            request.ContentType = contentType;
            byte[] data = Encoding.UTF8.GetBytes(body);
            using (Stream s = request.GetRequestStream()) s.Write(data, 0, data.Length);
        }
        HttpWebResponse response;
        try { response = (HttpWebResponse)request.GetResponse(); }
        catch (WebException e) when (e.Response != null) { response = (HttpWebResponse)e.Response; }
        using (response)
        using (StreamReader reader = new StreamReader(response.GetResponseStream()))
        {
            string text = reader.ReadToEnd();
            // JSON replies leave Url and Html as they were, so the current page can still be
            // posted.
            if (contentType != null && contentType.StartsWith("application/json")) return text;
            // ResponseUri is the address after any redirects.
            Url = response.ResponseUri.ToString();
            Html = text;
            return text;
        }
    }
}
