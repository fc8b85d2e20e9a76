/*
 * Test helpers that drive the running site over HTTP and reach its PostgreSQL database directly.
 * One Browser keeps its cookies across calls, so the session opened by SignedIn carries into later
 * Get, Post and Callback requests. Each page read collects its form fields, and Post sends them
 * back with the caller's values in their place. Db opens a new connection for each statement.
 */
using System.Net;
using System.Text.RegularExpressions;
using Npgsql;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// A browser's part: pages fetched and posted back with their form fields, over HTTP to the running site.
class Browser
{
    const string Site = "http://127.0.0.1:8080/";
    /// <summary>
    /// Redirects are followed, so the Page built from a response describes the final URL rather
    /// than the one requested.
    /// </summary>
    readonly HttpClient http = new(new HttpClientHandler { CookieContainer = new CookieContainer(), AllowAutoRedirect = true });

    public record Page(string Url, string Html, Dictionary<string, string> Fields, HttpResponseMessage Response, byte[] Body)
    {
        // The scripts registered to run at start-up (the block that ends the form), not the functions' definitions.
        public string StartupScript => Html[(Html.LastIndexOf("WebForm_InitCallback") is var i && i < 0 ? Html.Length : i)..];
    }

    public static Browser SignedIn(string login = "admin", string password = "admin")
    {
        var browser = new Browser();
        // The login page is fetched first so its hidden fields go back along with the credentials.
        browser.Post(browser.Get("Login.aspx"), new() { ["txtLoginId"] = login, ["txtPassword"] = password, ["btnLogin"] = "Sign in" });
        return browser;
    }

    public Page Get(string url) => Read(http.GetAsync(Site + url).Result);

    public Page Post(Page page, Dictionary<string, string> values, (string Name, string FileName, byte[] Data)? file = null)
    {
        var form = new MultipartFormDataContent();
        // Page fields named in values are dropped and values appended, so each name is sent once
        // with the caller's value: fields {a=1, b=2} with values {b=3} send a=1, b=3.
        foreach (var (name, value) in page.Fields.Where(f => !values.ContainsKey(f.Key)).Concat(values))
            form.Add(new StringContent(value), name);
        if (file is var (field, fileName, data)) form.Add(new ByteArrayContent(data), field, fileName);
        return Read(http.PostAsync(Site + page.Url, form).Result);
    }

    Page Read(HttpResponseMessage response)
    {
        var body = response.Content.ReadAsByteArrayAsync().Result;
        var html = System.Text.Encoding.UTF8.GetString(body);
        // A failing status stops the test, with the page body as the message.
        Assert.True(response.IsSuccessStatusCode, html);
        var fields = new Dictionary<string, string>();
        foreach (Match input in Regex.Matches(html, "<input[^>]*>"))
        {
            string? Attr(string name) => Regex.Match(input.Value, $"\\b{name}=\"([^\"]*)\"") is { Success: true } m ? WebUtility.HtmlDecode(m.Groups[1].Value) : null;
            var type = Attr("type");
            // Unchecked radios and checkboxes are skipped by a plain substring test on the whole
            // tag.
            if (Attr("name") is not { } name || type is "submit" or "button" or "file"
                || (type is "radio" or "checkbox" && !input.Value.Contains("checked"))) continue;
            // A later input with the same name overwrites an earlier one, and a missing value
            // becomes the empty string.
            fields[name] = Attr("value") ?? "";
        }
        // The URL comes from the final request, so after a redirect a later Post goes to the page
        // actually shown, query string included.
        var path = response.RequestMessage!.RequestUri!.AbsolutePath.TrimStart('/');
        return new Page(path + response.RequestMessage.RequestUri.Query, html, fields, response, body);
    }

    /// <summary>
    /// The reply is returned as raw text without checking its status.
    /// </summary>
    public string Callback(Page page, string argument) =>
        http.PostAsync(Site + page.Url, new FormUrlEncodedContent(page.Fields.Concat(new Dictionary<string, string>
            { ["__CALLBACKID"] = "__Page", ["__CALLBACKPARAM"] = argument }))).Result.Content.ReadAsStringAsync().Result;

    public string Text(string url) => http.GetStringAsync(Site + url).Result;
}

// The database the site uses, for arranging rows and reading what the pages stored.
static class Db
{
    const string Connection = "Host=127.0.0.1;Username=program;Password=program;Database=program";

    public static void Run(string sql)
    {
        using var connection = new NpgsqlConnection(Connection);
        connection.Open();
        new NpgsqlCommand(sql, connection).ExecuteNonQuery();
    }

    public static string? Scalar(string sql)
    {
        using var connection = new NpgsqlConnection(Connection);
        connection.Open();
        // Gives null both when there is no row and when the value is SQL NULL.
        return new NpgsqlCommand(sql, connection).ExecuteScalar() is { } value and not DBNull ? value.ToString() : null;
    }

    public static readonly string Root = FindRoot(AppContext.BaseDirectory);
    /// <summary>
    /// Climbs from the test output directory until a directory holds src/web.config; trimming the
    /// trailing slash makes GetDirectoryName return the parent.
    /// </summary>
    static string FindRoot(string dir) => File.Exists(Path.Combine(dir, "src", "web.config")) ? dir : FindRoot(Path.GetDirectoryName(dir.TrimEnd('/'))!);
}
