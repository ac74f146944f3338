//
// Stand-in for the payer's provider website, which can't be reached from here. It serves on
// 127.0.0.1 what WebScript's defaults describe: the login page, checked against the accounts it
// was started with; the home page; the claims file upload page, which keeps each X12
// interchange (text that starts with "ISA") under its own name in the folder it was given; and
// the "Log Out" link on every signed-in page, which ends the session.
//
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using WebEcs;

namespace ProviderSite
{
    public class ProviderSite
    {
        private const string SESSION_COOKIE = "SessionId";
        private const string LOGOUT_PATH = "/logout";

        private WebScript webScript = new WebScript();
        private HttpListener httpListener = new HttpListener();
        private HashSet<string> alSessions = new HashSet<string>();
        private IDictionary<string, string> alAccounts;
        private string sStoreDirectory;
        private string sLoginPath;
        private string sUploadPath;

        public ProviderSite(int iPort, string sStoreDirectoryIn, IDictionary<string, string> alAccountsIn)
        {
            sStoreDirectory = sStoreDirectoryIn;
            alAccounts = alAccountsIn;
            sLoginPath = new Uri(webScript.sHneDirectLoginUrl).AbsolutePath;
            sUploadPath = new Uri(webScript.sHneUploadUrl).AbsolutePath;
            httpListener.Prefixes.Add("http://127.0.0.1:" + iPort + "/");
        }

        //
        // Serves one request at a time on a background thread until Stop
        //
        public void Start()
        {
            httpListener.Start();
            Thread thread = new Thread(() =>
            {
                while (httpListener.IsListening)
                {
                    try
                    {
                        Serve(httpListener.GetContext());
                    }
                    catch (HttpListenerException)
                    {
                    }
                    catch (ObjectDisposedException)
                    {
                    }
                }
            });
            thread.IsBackground = true;
            thread.Start();
        }

        public void Stop()
        {
            httpListener.Close();
        }

        private void Serve(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string sPath = request.Url.AbsolutePath;
            Cookie cookie = request.Cookies[SESSION_COOKIE];
            string sSession = cookie != null && alSessions.Contains(cookie.Value) ? cookie.Value : null;
            string sPage;

            if (sPath == sLoginPath && request.HttpMethod == "POST")
            {
                sPage = Login(context);
            }
            else if (sPath == sUploadPath && sSession != null)
            {
                sPage = UploadPage(request.HttpMethod == "POST" ? Upload(request) : "");
            }
            else if (sPath == LOGOUT_PATH && sSession != null)
            {
                alSessions.Remove(sSession);
                sPage = LoginPage("You have logged out.");
            }
            else if (sPath == sLoginPath || sPath == sUploadPath || sPath == LOGOUT_PATH)
            {
                sPage = LoginPage("");
            }
            else
            {
                context.Response.StatusCode = 404;
                sPage = Page("Not Found", "<p>The page '" + Encode(sPath) + "' does not exist.</p>", false);
            }

            byte[] abPage = Encoding.UTF8.GetBytes(sPage);
            context.Response.ContentType = "text/html; charset=utf-8";
            context.Response.OutputStream.Write(abPage, 0, abPage.Length);
            context.Response.Close();
        }

        private string Login(HttpListenerContext context)
        {
            HttpContent content = ReadContent(context.Request);
            var alFields = content.ReadAsFormDataAsync().GetAwaiter().GetResult();
            string sLogin = alFields[webScript.sLoginNameEditBox] ?? "";
            string sPassword;

            if (alAccounts.TryGetValue(sLogin, out sPassword) && sPassword == alFields[webScript.sPasswordEditBox])
            {
                string sSession = Guid.NewGuid().ToString("N");
                alSessions.Add(sSession);
                context.Response.SetCookie(new Cookie(SESSION_COOKIE, sSession, "/"));
                return Page(webScript.sHomePageTitle, "<p>Welcome, " + Encode(sLogin) + ".</p><a href=\"" + sUploadPath + "\">" + Encode(webScript.sUploadPageLink) + "</a>", true);
            }
            return LoginPage("The login name or password is incorrect.");
        }

        //
        // Keeps the sent file when it is an X12 interchange, and answers with the page's message
        //
        private string Upload(HttpListenerRequest request)
        {
            foreach (HttpContent part in ReadContent(request).ReadAsMultipartAsync().GetAwaiter().GetResult().Contents)
            {
                if (part.Headers.ContentDisposition == null || string.IsNullOrEmpty(part.Headers.ContentDisposition.FileName))
                {
                    continue;
                }
                byte[] abFile = part.ReadAsByteArrayAsync().GetAwaiter().GetResult();
                if (Encoding.ASCII.GetString(abFile, 0, Math.Min(3, abFile.Length)) == "ISA")
                {
                    string sFileName = Path.GetFileName(part.Headers.ContentDisposition.FileName.Trim('"'));
                    File.WriteAllBytes(Path.Combine(sStoreDirectory, sFileName), abFile);
                    return webScript.sUploadSuccessMessage;
                }
            }
            return webScript.sInvalidFileMessage;
        }

        private static HttpContent ReadContent(HttpListenerRequest request)
        {
            HttpContent content = new StreamContent(request.InputStream);
            content.Headers.TryAddWithoutValidation("Content-Type", request.ContentType);
            return content;
        }

        private string LoginPage(string sMessage)
        {
            return Page("Login", "<p>" + Encode(sMessage) + "</p><form name=\"" + Encode(webScript.sLoginFormName) + "\" method=\"post\" action=\"" + sLoginPath + "\">"
                + "<input type=\"text\" name=\"" + Encode(webScript.sLoginNameEditBox) + "\"/>"
                + "<input type=\"password\" name=\"" + Encode(webScript.sPasswordEditBox) + "\"/>"
                + "<input type=\"submit\" name=\"" + Encode(webScript.sLoginButton) + "\" value=\"Log In\"/></form>", false);
        }

        private string UploadPage(string sMessage)
        {
            return Page(webScript.sUploadPageTitle, "<p>" + Encode(sMessage) + "</p><p>" + Encode(webScript.sUploadPageMessage) + "</p>"
                + "<form method=\"post\" enctype=\"multipart/form-data\" action=\"" + sUploadPath + "\">"
                + "<input type=\"file\" id=\"" + Encode(webScript.sUploadFileEditBox) + "\" name=\"" + Encode(webScript.sUploadFileEditBox) + "\"/>"
                + "<input type=\"submit\" name=\"" + Encode(webScript.sUploadFileButton) + "\" value=\"Send\"/></form>", true);
        }

        private string Page(string sTitle, string sBody, bool bSignedIn)
        {
            string sLogout = bSignedIn ? "<a href=\"" + LOGOUT_PATH + "\">" + Encode(webScript.sLogoutButton) + "</a>" : "";
            return "<html><head><title>" + Encode(sTitle) + "</title></head><body>" + sLogout + sBody + "</body></html>";
        }

        private static string Encode(string sText)
        {
            return WebUtility.HtmlEncode(sText);
        }

        //
        // ProviderSite.exe <port> <folder for uploaded files> <login:password>...
        //
        public static void Main(string[] args)
        {
            Dictionary<string, string> alAccounts = new Dictionary<string, string>();
            for (int i = 2; i < args.Length; i++)
            {
                string[] asAccount = args[i].Split(new char[] { ':' }, 2);
                alAccounts[asAccount[0]] = asAccount.Length > 1 ? asAccount[1] : "";
            }

            Directory.CreateDirectory(args[1]);
            new ProviderSite(Convert.ToInt32(args[0]), args[1], alAccounts).Start();
            Console.WriteLine("Provider website stand-in on http://127.0.0.1:" + args[0] + "/");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
