using System;
using System.Windows.Forms;
using WebEcs;

namespace WebViewer
{
    //
    // Claims check and remits: the website in a browser control, logged in with the agent's
    // login, for the user to work in until the form is closed
    //
    public class WebViewerForm : Form
    {
        public bool LoginSuccess = false;

        private WebBrowser webBrowser;
        private WebScript webScript;
        private string sLogin;
        private string sPassword;
        private bool bLoginSent = false;

        public WebViewerForm(string sLoginIn, string sPasswordIn)
        {
            sLogin = sLoginIn;
            sPassword = sPasswordIn;

            webScript = new WebScript();
            webScript.InitializeWebScript();

            Text = webScript.sHomePageTitle;
            WindowState = FormWindowState.Maximized;
            webBrowser = new WebBrowser();
            webBrowser.Dock = DockStyle.Fill;
            webBrowser.DocumentCompleted += new WebBrowserDocumentCompletedEventHandler(OnDocumentCompleted);
            Controls.Add(webBrowser);

            webBrowser.Navigate(webScript.sHneDirectLoginUrl);
        }

        //
        // The login is sent once, on the first page that holds its controls; it has succeeded
        // when the home page loads
        //
        private void OnDocumentCompleted(object oSender, WebBrowserDocumentCompletedEventArgs argDocument)
        {
            if (webBrowser.DocumentTitle.Equals(webScript.sHomePageTitle))
            {
                LoginSuccess = true;
            }
            else if (!bLoginSent)
            {
                HtmlElement oLoginName = webBrowser.Document.All[webScript.sLoginNameEditBox];
                HtmlElement oPassword = webBrowser.Document.All[webScript.sPasswordEditBox];
                HtmlElement oLoginButton = webBrowser.Document.All[webScript.sLoginButton];

                if (oLoginName != null && oPassword != null && oLoginButton != null)
                {
                    oLoginName.SetAttribute("value", sLogin);
                    oPassword.SetAttribute("value", sPassword);
                    bLoginSent = true;
                    oLoginButton.InvokeMember("click");
                }
            }
        }
    }
}
