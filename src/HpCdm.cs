/*
 * Talks to a printer's embedded web server over HTTPS through its JSON endpoints, to log in as
 * device admin and manage scan-to-network-folder quick sets, each a shortcut record that links to
 * a job ticket holding the folder path and credential. Every request goes through Send, which
 * builds it with Req on one shared cookie jar and, once Login has stored a bearer token, an
 * Authorization header. Login is called first so later shortcut and ticket calls carry that token.
 * The Probe methods only write responses and script excerpts into Log, with secret-looking JSON
 * string values masked by Mask.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

/// <summary>
/// One instance is one device session: the trimmed address, the bearer token that Login sets and a
/// cookie jar reused by every request it sends.
/// </summary>
internal sealed class HpCdm : IDisposable
{
    public const string ClientId = "com.hp.cdm.client.hpEws";

    /// <summary>
    /// The same scope value goes into both the authorize query string and the authenticate JSON
    /// body in Login.
    /// </summary>
    public static string AdminScope = "com.hp.cdm.auth.alias.deviceRole.deviceAdmin";

    /// <summary>
    /// Matches a JSON "key":"value" pair whose key contains pass, pin, secret, token or code in any
    /// case, capturing the key in group 1; only string values match, so numeric or nested values
    /// pass through unmasked.
    /// </summary>
    private static readonly Regex Secret = new Regex("\"([^\"]*(?:pass|pin|secret|token|code)[^\"]*)\"\\s*:\\s*\"[^\"]*\"", RegexOptions.IgnoreCase);

    private readonly string ip;
    private readonly string origin;
    /// <summary>
    /// Stays null until Login gets an access_token; while null, Req sends no Authorization header.
    /// </summary>
    private string bearer;
    private readonly CookieContainer jar = new CookieContainer();
    /// <summary>
    /// Every request step appends here and nothing clears it, so callers read it after each
    /// operation to see what happened.
    /// </summary>
    public readonly List<string> Log = new List<string>();

    public HpCdm(string address)
    {
        ip = address.Trim();
        // Used as the base URL for every path and as the Origin and Referer header values.
        origin = "https://" + ip;
    }

    public void Dispose()
    {
        // Only the token is dropped; later requests on this instance go out without Authorization
        // but still use the cookie jar.
        bearer = null;
    }

    public static string Mask(string text)
    {
        // Null input yields an empty string; each match is rewritten with the value replaced and
        // spacing removed, for example "pin" : "1234" becomes "pin":"***".
        return Secret.Replace(text ?? "", m => "\"" + m.Groups[1].Value + "\":\"***\"");
    }

    private HttpWebRequest Req(string method, string path)
    {
        // OR-ing adds TLS 1.2 to the process-wide protocol setting without removing the others, so
        // it affects every request in the process.
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(origin + path);
        request.Method = method;
        request.Timeout = 15000;
        request.ReadWriteTimeout = 15000;
        // Redirects come back as 3xx responses with their Location header, which Login logs and
        // passes to LoginPageHints.
        request.AllowAutoRedirect = false;
        // Sharing the jar means cookies the device sets on one call are sent on every later call
        // of this instance.
        request.CookieContainer = jar;
        request.Accept = "application/json, */*";
        request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
        request.Headers["Origin"] = origin;
        request.Referer = origin + "/";
        // 프린터 내장 웹서버는 자체 서명 인증서를 쓴다.
        request.ServerCertificateValidationCallback = (object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors) => true;
        if (bearer != null)
        {
            request.Headers["Authorization"] = "Bearer " + bearer;
        }
        return request;
    }

    /// <summary>
    /// Returns status, body and Location for any HTTP status, including 4xx and 5xx; it throws only
    /// when no HTTP response arrives, so callers check Status themselves.
    /// </summary>
    public Resp Send(string method, string path, string body, string contentType)
    {
        HttpWebRequest request = Req(method, path);
        if (body != null)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            // A null content type means JSON; a null body sends no content at all.
            request.ContentType = contentType ?? "application/json";
            request.ContentLength = bytes.Length;
            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(bytes, 0, bytes.Length);
            }
        }

        HttpWebResponse response;
        try
        {
            response = (HttpWebResponse)request.GetResponse();
        }
        catch (WebException ex)
        {
            // WebException carries error responses, so a 401 or 404 is returned as a normal Resp;
            // a null response means no HTTP reply came back (refused, timed out, name not
            // resolved) and becomes an IOException naming the address.
            response = ex.Response as HttpWebResponse;
            if (response == null)
            {
                throw new IOException(ip + " 연결 실패: " + ex.Message);
            }
        }

        // Disposing the response returns its connection; the body is read fully as UTF-8 before
        // that happens.
        using (response)
        using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
        {
            return new Resp
            {
                Status = (int)response.StatusCode,
                Body = reader.ReadToEnd(),
                Location = response.Headers["Location"]
            };
        }
    }

    private static string Q(string s)
    {
        // Escapes values for query strings and form bodies, so '/' and ':' in a redirect URI
        // become %2F and %3A.
        return Uri.EscapeDataString(s);
    }

    /// <summary>
    /// Parses the body as a top-level JSON object and returns one key as a string; a missing key, a
    /// non-object body or any parse failure, such as an HTML page or a body past the serializer's
    /// default length limit, gives null.
    /// </summary>
    private static string Field(string json, string key)
    {
        try
        {
            Dictionary<string, object> data = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
            object value;
            return data != null && data.TryGetValue(key, out value) ? Convert.ToString(value) : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Runs three requests in order: an authorize GET with a fresh state, an authenticate POST with
    /// the PIN that should return a "code", then a form-encoded token POST that exchanges the code
    /// for access_token. Returns true only when a non-empty access_token was stored.
    /// </summary>
    public bool Login(string pin)
    {
        // A dash-free GUID gives a 32-hex-character state, sent unchanged to both authorize and
        // authenticate.
        string state = Guid.NewGuid().ToString("N");
        string redirect = origin + "/";
        Resp authorize = Send("GET", "/cdm/oauth2/v1/authorize?response_type=code&client_id=" + Q(ClientId) + "&redirect_uri=" + Q(redirect) + "&scope=" + Q(AdminScope) + "&state=" + state, null, null);
        // Only the part before '?' of the redirect target is logged, keeping its query string out
        // of Log.
        Log.Add("authorize: " + authorize.Status + (authorize.Location != null ? " → " + authorize.Location.Split('?')[0] : ""));

        Dictionary<string, object> form = new Dictionary<string, object>
        {
            { "agentId", "YOUR_AGENT_ID" },
            { "username", "admin" },
            { "password", pin },
            { "client_id", "hpEwsApp" },
            { "client_secret", "YOUR_CLIENT_SECRET" },
            { "scope", AdminScope },
            { "state", state },
            { "grant_type", "authorization_code" }
        };
        JavaScriptSerializer serializer = new JavaScriptSerializer();
        Resp auth = Send("POST", "/cdm/security/v1/authenticate", serializer.Serialize(form), "application/json");
        form["password"] = null;
        // The body is masked, newlines are turned into spaces and it is cut to 300 characters so
        // each Log entry stays one short line.
        Log.Add("authenticate: " + auth.Status + " " + Cut(Mask(auth.Body).Replace("\n", " "), 300));

        string code = Field(auth.Body, "code");
        // A status of 400 or more, or no code in the body, ends the login; the login page is then
        // examined for Log and bearer is left untouched.
        if (auth.Status >= 400 || string.IsNullOrEmpty(code))
        {
            LoginPageHints(authorize.Location);
            return false;
        }

        // The redirect_uri returned by authenticate is used when present, otherwise the origin
        // with a trailing slash as in the authorize step.
        Resp token = Send("POST", "/cdm/oauth2/v1/token", "grant_type=authorization_code&code=" + Q(code) + "&redirect_uri=" + Q(Field(auth.Body, "redirect_uri") ?? redirect) + "&client_id=" + Q(ClientId), "application/x-www-form-urlencoded");
        Log.Add("token: " + token.Status + (token.Status >= 400 ? " " + Cut(Mask(token.Body).Replace("\n", " "), 300) : ""));
        // Overwritten even when the token call fails, since Field then returns null, so a failed
        // later login also drops an earlier token.
        bearer = Field(token.Body, "access_token");
        return !string.IsNullOrEmpty(bearer);
    }

    /// <summary>
    /// Each fixed endpoint is fetched and logged with its status and up to 30000 masked characters;
    /// errors are logged per path so one failure does not stop the rest.
    /// </summary>
    public void Probe()
    {
        string[] paths = new string[]
        {
            "/cdm/shortcut/v1/capabilities",
            "/cdm/shortcut/v1/shortcuts",
            "/cdm/jobTicket/v1/configuration/defaults/scanNetworkFolder",
            "/cdm/jobTicket/v1/capabilities",
            "/cdm/jobTicket/v1/configuration/defaults"
        };
        foreach (string path in paths)
        {
            try
            {
                Resp resp = Send("GET", path, null, null);
                Log.Add("== GET " + path + " → " + resp.Status);
                Log.Add(Cut(Mask(resp.Body), 30000));
            }
            catch (Exception ex)
            {
                Log.Add("== GET " + path + " 오류: " + ex.Message);
            }
        }

        try
        {
            // Creates a temporary ticket from the scanNetworkFolder defaults to show its shape; it
            // is read and then deleted only when a ticketId comes back.
            Resp created = Send("POST", "/cdm/jobTicket/v1/tickets", "{\"ticketReference\":\"defaults/scanNetworkFolder\"}", "application/json");
            Log.Add("== POST /cdm/jobTicket/v1/tickets → " + created.Status + (created.Location != null ? " Location " + created.Location : ""));
            Log.Add(Cut(Mask(created.Body), 30000));
            string ticketId = Field(created.Body, "ticketId");
            if (!string.IsNullOrEmpty(ticketId))
            {
                Resp ticket = Send("GET", "/cdm/jobTicket/v1/tickets/" + ticketId, null, null);
                Log.Add("== GET ticket → " + ticket.Status);
                Log.Add(Cut(Mask(ticket.Body), 30000));
                Resp deleted = Send("DELETE", "/cdm/jobTicket/v1/tickets/" + ticketId, null, null);
                Log.Add("== DELETE ticket → " + deleted.Status);
            }
        }
        catch (Exception ex)
        {
            Log.Add("ticket 오류: " + ex.Message);
        }
    }

    /// <summary>
    /// Fetches the login page, logs it, collects its .js script sources, fetches each one from the
    /// first of up to four candidate paths that answers with a large enough body, then logs
    /// excerpts around a few fixed strings. Any exception ends the method with one log entry.
    /// </summary>
    private void LoginPageHints(string location)
    {
        try
        {
            // Without a redirect Location, a fixed login path is tried.
            string page = location ?? "/device/security/login/";
            if (!page.StartsWith("/"))
            {
                // An absolute URL is reduced to path and query because Send always prepends the
                // origin.
                page = new Uri(page).PathAndQuery;
            }
            page = page.Split('?')[0];
            string html = Send("GET", page, null, null).Body;
            Log.Add("== login page " + page + " (" + html.Length + ")");
            Log.Add(Mask(html).Replace("\n", " "));

            string baseHref = null;
            Match baseMatch = Regex.Match(html, "<base href=\"([^\"]*)\"");
            if (baseMatch.Success)
            {
                baseHref = baseMatch.Groups[1].Value;
            }

            List<string> scripts = new List<string>();
            foreach (Match match in Regex.Matches(html, "src=\"([^\"]+\\.js)\""))
            {
                scripts.Add(match.Groups[1].Value);
            }
            Log.Add("scripts: " + string.Join(", ", scripts.ToArray()));

            foreach (string script in scripts)
            {
                // An absolute URL keeps only its path, a rooted source stays as is and a relative
                // one is appended to the page path; for example "main.js" on page
                // "/device/security/login/" gives "/device/security/login/main.js".
                string scriptPath = script.StartsWith("http") ? new Uri(script).AbsolutePath
                    : script.StartsWith("/") ? script
                    : page.TrimEnd('/') + "/" + script;
                string content = null;
                // The first candidate is relative to a rooted base href when the page has one,
                // otherwise it equals scriptPath, so the same URL can be requested twice.
                string[] candidates = new string[]
                {
                    baseHref == null || !baseHref.StartsWith("/") ? scriptPath : baseHref.TrimEnd('/') + "/" + script.TrimStart('/'),
                    scriptPath,
                    "/device/security/login/" + script.TrimStart('/'),
                    "/" + script.TrimStart('/')
                };
                foreach (string candidate in candidates)
                {
                    try
                    {
                        Resp resp = Send("GET", candidate, null, null);
                        Log.Add("try " + candidate + " → " + resp.Status + " " + resp.Body.Length);
                        // A 200 body of 2000 characters or fewer is not taken as the script and
                        // the next candidate is tried.
                        if (resp.Status == 200 && resp.Body.Length > 2000)
                        {
                            content = resp.Body;
                            // Remembers the candidate that worked so the excerpt labels show the
                            // path actually fetched.
                            scriptPath = candidate;
                            break;
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Add("try " + candidate + " 오류 " + ex.Message);
                    }
                }

                if (content != null)
                {
                    Log.Add("script " + scriptPath + " (" + content.Length + ")");
                    string[] needles = new string[] { "DEVICE_ADMIN=", "DEVICE_ADMIN:", "oauth2/v1/token", "oauth2/v1/authorize" };
                    foreach (string needle in needles)
                    {
                        int pos = -1;
                        int count = 0;
                        // Finds at most three hits per string, searching from one past the
                        // previous hit; each excerpt starts 500 characters before the hit, clamped
                        // at 0, and runs up to 1100 characters, clamped to the end, so a hit at
                        // 200 logs from 0.
                        while ((pos = content.IndexOf(needle, pos + 1)) >= 0 && count < 3)
                        {
                            int start = Math.Max(0, pos - 500);
                            Log.Add("[" + scriptPath + " · " + needle + "] " + Mask(content.Substring(start, Math.Min(1100, content.Length - start))).Replace("\n", " "));
                            count++;
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Log.Add("login page 오류: " + ex.Message);
        }
    }

    /// <summary>
    /// Loads the home page, collects its script names, adds chunk file names found in the runtime
    /// script, then fetches only scripts with certain name prefixes and logs excerpts around fixed
    /// strings.
    /// </summary>
    public void ProbeEws()
    {
        try
        {
            Resp index = Send("GET", "/index.html", null, null);
            string html = index.Body;
            // A non-200 status or a page under 200 characters falls back to the root path.
            if (index.Status != 200 || html.Length < 200)
            {
                html = Send("GET", "/", null, null).Body;
            }

            List<string> scripts = new List<string>();
            foreach (Match match in Regex.Matches(html, "src=\"([^\"]+\\.js)\""))
            {
                // Leading slashes are stripped so names match the StartsWith checks below and are
                // fetched as "/" plus the name.
                scripts.Add(match.Groups[1].Value.TrimStart('/'));
            }

            string runtime = scripts.Find(s => s.StartsWith("runtime."));
            if (runtime != null)
            {
                string runtimeBody = Send("GET", "/" + runtime, null, null).Body;
                // Matches object literals mapping integers to 16-hex-character strings and uses
                // the last one found; an entry such as 12:"0123456789abcdef" becomes
                // "12.0123456789abcdef.js".
                MatchCollection maps = Regex.Matches(runtimeBody, "\\{(\\d+:\"[0-9a-f]{16}\",?)+\\}");
                if (maps.Count > 0)
                {
                    foreach (Match chunk in Regex.Matches(maps[maps.Count - 1].Value, "(\\d+):\"([0-9a-f]{16})\""))
                    {
                        scripts.Add(chunk.Groups[1].Value + "." + chunk.Groups[2].Value + ".js");
                    }
                }
            }
            Log.Add("== EWS 스크립트 " + scripts.Count + "개");

            string[] needles = new string[] { "createTicketHref", "getPostModel", "rel:\"jobTicket\"", "SINGLE_JOB,", "showOnHomeScreen", "jobType" };
            foreach (string script in scripts)
            {
                // Only names with these prefixes are fetched; all others, including the runtime
                // script, are skipped.
                if (!(script.StartsWith("main.") || script.StartsWith("4722.") || script.StartsWith("2246.") || script.StartsWith("4881.") || script.StartsWith("508.")))
                {
                    continue;
                }
                string content;
                try
                {
                    Resp resp = Send("GET", "/" + script, null, null);
                    // Non-200 or failed fetches are skipped quietly, with no Log entry.
                    if (resp.Status != 200)
                    {
                        continue;
                    }
                    content = resp.Body;
                }
                catch
                {
                    continue;
                }
                foreach (string needle in needles)
                {
                    int pos = -1;
                    int count = 0;
                    // At most four hits per string, each excerpt starting 700 characters before
                    // the hit and running up to 1500 characters.
                    while ((pos = content.IndexOf(needle, pos + 1)) >= 0 && count < 4)
                    {
                        int start = Math.Max(0, pos - 700);
                        Log.Add("[" + script + " · " + needle + "] " + Mask(content.Substring(start, Math.Min(1500, content.Length - start))).Replace("\n", " "));
                        count++;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Log.Add("EWS 스크립트 오류: " + ex.Message);
        }
    }

    private static string Cut(string s, int n)
    {
        // Expects a non-null string; callers pass Mask output, which is never null.
        if (s.Length > n)
        {
            return s.Substring(0, n) + " …(생략)";
        }
        return s;
    }

    /// <summary>
    /// Reads the shortcut list, keeps single-job entries not marked as factory, and for each one
    /// finds its ticket link and reads the first folder destination path from that ticket. Errors
    /// in links or tickets are swallowed and leave TicketHref or Path null; a missing shortcuts,
    /// type, id or title key throws to the caller.
    /// </summary>
    public List<QuickSet> ListQuickSets()
    {
        // The length limit is raised so large bodies parse instead of throwing.
        JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        List<QuickSet> result = new List<QuickSet>();
        Dictionary<string, object> root = serializer.Deserialize<Dictionary<string, object>>(Send("GET", "/cdm/shortcut/v1/shortcuts", null, null).Body);
        foreach (object item in (ArrayList)root["shortcuts"])
        {
            Dictionary<string, object> shortcut = (Dictionary<string, object>)item;
            if (Convert.ToString(shortcut["type"]) != "singleJob")
            {
                continue;
            }
            // A shortcut without a factory key counts as not factory.
            if (Convert.ToString(shortcut.ContainsKey("factory") ? shortcut["factory"] : "false") == "true")
            {
                continue;
            }

            QuickSet quickSet = new QuickSet
            {
                Id = Convert.ToString(shortcut["id"]),
                Title = Convert.ToString(shortcut["title"])
            };
            try
            {
                foreach (object linkItem in (ArrayList)shortcut["links"])
                {
                    Dictionary<string, object> link = (Dictionary<string, object>)linkItem;
                    string href = Convert.ToString(link["href"]);
                    // Only a shortcut-rel link into the ticket collection counts; if several
                    // match, the last one wins.
                    if (Convert.ToString(link["rel"]) == "shortcut" && href.StartsWith("/cdm/jobTicket/v1/tickets/"))
                    {
                        quickSet.TicketHref = href;
                    }
                }
            }
            catch
            {
            }

            if (quickSet.TicketHref != null)
            {
                try
                {
                    Dictionary<string, object> ticket = serializer.Deserialize<Dictionary<string, object>>(Send("GET", quickSet.TicketHref, null, null).Body);
                    Dictionary<string, object> dest = (Dictionary<string, object>)ticket["dest"];
                    // Tickets without a folder destination keep a null Path.
                    if (dest.ContainsKey("folder"))
                    {
                        Dictionary<string, object> folder = (Dictionary<string, object>)dest["folder"];
                        Dictionary<string, object> destination = (Dictionary<string, object>)((ArrayList)folder["destinationList"])[0];
                        quickSet.Path = Convert.ToString(destination["path"]);
                    }
                }
                catch
                {
                }
            }
            // Entries without a ticket or path are still returned; ToString shows a placeholder
            // for a missing path.
            result.Add(quickSet);
        }
        return result;
    }

    /// <summary>
    /// Acts on the first quick set whose title matches exactly and has a ticket, re-reads that
    /// ticket and PATCHes only its first folder destination with the new path and a rebuilt
    /// credential. Returns true for status below 300, false when no title matches; missing dest or
    /// folder keys throw to the caller.
    /// </summary>
    public bool UpdateQuickSetPath(string title, string newPath)
    {
        JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        foreach (QuickSet quickSet in ListQuickSets())
        {
            if (quickSet.Title != title || quickSet.TicketHref == null)
            {
                continue;
            }

            Dictionary<string, object> ticket = serializer.Deserialize<Dictionary<string, object>>(Send("GET", quickSet.TicketHref, null, null).Body);
            Dictionary<string, object> folder = (Dictionary<string, object>)((Dictionary<string, object>)ticket["dest"])["folder"];
            Dictionary<string, object> destination = (Dictionary<string, object>)((ArrayList)folder["destinationList"])[0];
            // A destination without a credential gives an empty dictionary, so every field below
            // falls back to its default.
            Dictionary<string, object> oldCredential = destination.ContainsKey("credential") ? (Dictionary<string, object>)destination["credential"] : new Dictionary<string, object>();
            // Only type, domain and user are carried over; no password is sent in this patch.
            Dictionary<string, object> credential = new Dictionary<string, object>
            {
                { "credentialType", oldCredential.ContainsKey("credentialType") && oldCredential["credentialType"] != null ? oldCredential["credentialType"] : "alwaysUseCredential" },
                { "domainName", oldCredential.ContainsKey("domainName") ? oldCredential["domainName"] : "" },
                { "userName", oldCredential.ContainsKey("userName") ? oldCredential["userName"] : "sdsellscan" }
            };
            Dictionary<string, object> patch = new Dictionary<string, object>
            {
                { "dest", new Dictionary<string, object>
                    {
                        { "folder", new Dictionary<string, object>
                            {
                                { "destinationList", new object[]
                                    {
                                        new Dictionary<string, object>
                                        {
                                            { "id", destination["id"] },
                                            { "path", newPath },
                                            { "credential", credential }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            };
            Resp resp = Send("PATCH", quickSet.TicketHref, serializer.Serialize(patch), "application/json");
            Log.Add("수신처 수정: " + resp.Status + (resp.Status >= 300 ? " " + Cut(Mask(resp.Body).Replace("\n", " "), 300) : ""));
            return resp.Status < 300;
        }
        return false;
    }

    /// <summary>
    /// Removes the shortcut and then its ticket; the shortcut result is not checked and a transport
    /// error there propagates, while any ticket delete failure is swallowed.
    /// </summary>
    public void DeleteQuickSet(QuickSet q)
    {
        Send("DELETE", "/cdm/shortcut/v1/shortcuts/" + q.Id, null, null);
        if (q.TicketHref != null)
        {
            try
            {
                Send("DELETE", q.TicketHref, null, null);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Runs in order: a best-effort folder access check that is only logged, removal of quick sets
    /// with the same title or path, creation of a ticket from defaults, a patch setting path,
    /// credential and file naming, then registration of a shortcut linking to that ticket. If the
    /// patch or registration returns 300 or more, the new ticket is deleted and false is returned.
    /// </summary>
    public bool CreateFolderQuickSet(string title, string path, string user, string password)
    {
        JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        try
        {
            Dictionary<string, object> verify = new Dictionary<string, object>
            {
                { "path", path },
                { "state", "processing" },
                { "folderType", "smb" },
                { "credential", new Dictionary<string, object>
                    {
                        { "credentialType", "alwaysUseCredential" },
                        { "domainName", "" },
                        { "userName", user },
                        { "password", password }
                    }
                }
            };
            Resp request = Send("PATCH", "/cdm/networkFolder/v1/verifyAccess", serializer.Serialize(verify), "application/json");
            Log.Add("폴더 접근 확인 요청: " + request.Status + " " + Cut(Mask(request.Body).Replace("\n", " "), 300));
            // Polls up to ten times 1.5 seconds apart, about 15 seconds in all, stopping once the
            // body no longer contains "processing"; if it never changes, no result is logged and
            // creation goes ahead anyway.
            for (int attempt = 0; attempt < 10; attempt++)
            {
                Thread.Sleep(1500);
                Resp status = Send("GET", "/cdm/networkFolder/v1/verifyAccess", null, null);
                string text = Cut(Mask(status.Body).Replace("\n", " "), 300);
                if (status.Body.IndexOf("processing", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    Log.Add("폴더 접근 확인 결과: " + text);
                    break;
                }
            }
        }
        catch (Exception ex)
        {
            Log.Add("폴더 접근 확인 생략: " + ex.Message);
        }

        try
        {
            foreach (QuickSet existing in ListQuickSets())
            {
                // Titles match exactly and paths ignoring case, so "\\srv\scan" and "\\SRV\Scan"
                // count as the same folder; a quick set with a null Path matches only on title.
                if (existing.Title == title || string.Equals(existing.Path, path, StringComparison.OrdinalIgnoreCase))
                {
                    DeleteQuickSet(existing);
                    Log.Add("예전 빠른 설정 지움: " + existing.Title + " (" + existing.Path + ")");
                }
            }
        }
        catch (Exception ex)
        {
            Log.Add("기존 빠른 설정 확인 오류: " + ex.Message);
        }

        // A transport failure here propagates to the caller; a response without ticketId ends with
        // false and nothing is cleaned up.
        Resp created = Send("POST", "/cdm/jobTicket/v1/tickets", "{\"ticketReference\":\"defaults/scanNetworkFolder\"}", "application/json");
        string ticketId = Field(created.Body, "ticketId");
        Log.Add("작업표 만들기: " + created.Status + " " + ticketId);
        if (string.IsNullOrEmpty(ticketId))
        {
            return false;
        }

        string ticketHref = "/cdm/jobTicket/v1/tickets/" + ticketId;
        try
        {
            Dictionary<string, object> ticket = serializer.Deserialize<Dictionary<string, object>>(Send("GET", ticketHref, null, null).Body);
            Dictionary<string, object> folder = (Dictionary<string, object>)((Dictionary<string, object>)ticket["dest"])["folder"];
            Dictionary<string, object> destination = (Dictionary<string, object>)((ArrayList)folder["destinationList"])[0];
            // The suffix holds device date and time placeholders, so each file gets the base name,
            // an underscore, the date, another underscore and the time, saved as PDF.
            Dictionary<string, object> fileAttributes = new Dictionary<string, object>
            {
                { "fileName", "스캔" },
                { "prefix", "" },
                { "suffix", "_%DEVICE_DATE_YYYYMMDD%_%DEVICE_TIME_HHMMSS%" },
                { "fileType", "pdf" }
            };
            // The patch touches only file naming under pipelineOptions and the first folder
            // destination, reusing the id the defaults ticket gave it.
            Dictionary<string, object> patch = new Dictionary<string, object>
            {
                { "pipelineOptions", new Dictionary<string, object> { { "sendFileAttributes", fileAttributes } } },
                { "dest", new Dictionary<string, object>
                    {
                        { "folder", new Dictionary<string, object>
                            {
                                { "destinationList", new object[]
                                    {
                                        new Dictionary<string, object>
                                        {
                                            { "id", destination["id"] },
                                            { "path", path },
                                            { "credential", new Dictionary<string, object>
                                                {
                                                    { "credentialType", "alwaysUseCredential" },
                                                    { "domainName", "" },
                                                    { "userName", user },
                                                    { "password", password }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            };
            Resp patched = Send("PATCH", ticketHref, serializer.Serialize(patch), "application/json");
            Log.Add("작업표 설정: " + patched.Status + (patched.Status >= 300 ? " " + Cut(Mask(patched.Body).Replace("\n", " "), 500) : ""));
            if (patched.Status >= 300)
            {
                Send("DELETE", ticketHref, null, null);
                return false;
            }

            // Type singleJob, factory "false" and a shortcut-rel link to the ticket are what
            // ListQuickSets looks for, so the new entry shows up there and can be updated or
            // deleted later.
            Dictionary<string, object> shortcut = new Dictionary<string, object>
            {
                { "id", "" },
                { "title", title },
                { "description", "예시상사 네트워크 폴더 스캔" },
                { "type", "singleJob" },
                { "action", "open" },
                { "origin", "device" },
                { "source", "scan" },
                { "destinations", new string[] { "networkFolder" } },
                { "links", new object[]
                    {
                        new Dictionary<string, object>
                        {
                            { "rel", "shortcut" },
                            { "href", ticketHref }
                        }
                    }
                },
                { "factory", "false" },
                { "readOnly", "false" },
                { "copyAllowed", "true" }
            };
            Resp registered = Send("POST", "/cdm/shortcut/v1/shortcuts", serializer.Serialize(shortcut), "application/json");
            Log.Add("빠른 설정 등록: " + registered.Status + " " + Cut(Mask(registered.Body).Replace("\n", " "), 500));
            if (registered.Status >= 300)
            {
                Send("DELETE", ticketHref, null, null);
                return false;
            }
            return true;
        }
        finally
        {
            password = null;
        }
    }

    /// <summary>
    /// Status holds the numeric HTTP code, Body the whole response decoded as UTF-8, and Location
    /// the redirect header or null.
    /// </summary>
    public sealed class Resp
    {
        public int Status;
        public string Body;
        public string Location;
    }

    /// <summary>
    /// Path and TicketHref can be null when ListQuickSets could not read them from the shortcut or
    /// its ticket.
    /// </summary>
    public sealed class QuickSet
    {
        public string Id;
        public string Title;
        public string Path;
        public string TicketHref;

        public override string ToString()
        {
            // Gives the display text title, arrow, path, with a placeholder when the path is
            // empty.
            return Title + "   →  " + (string.IsNullOrEmpty(Path) ? "(경로 없음)" : Path);
        }
    }
}
