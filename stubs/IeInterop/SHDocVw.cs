//
// Stand-in for SHDocVw, the automation object of Internet Explorer, which exists only on Windows.
// It holds only the members that IeDriver calls: a plain browser that fetches pages over HTTP
// with cookies and shows nothing. Navigation is done before Navigate returns.
//
using System;
using System.Net;
using System.Net.Http;

namespace SHDocVw
{
    public enum tagREADYSTATE
    {
        READYSTATE_UNINITIALIZED = 0,
        READYSTATE_LOADING = 1,
        READYSTATE_LOADED = 2,
        READYSTATE_INTERACTIVE = 3,
        READYSTATE_COMPLETE = 4
    }

    public class InternetExplorer
    {
        private HttpClient httpClient = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() });
        private mshtml.HTMLDocumentClass oDocument;

        public bool Visible { get; set; }

        public bool Busy { get; private set; }

        public tagREADYSTATE ReadyState { get; private set; }

        public object Document
        {
            get { return oDocument; }
        }

        //
        // The page's title, or its address where it has none
        //
        public string LocationName
        {
            get
            {
                if (oDocument == null)
                {
                    return "";
                }
                return oDocument.title.Length > 0 ? oDocument.title : oDocument.Url.ToString();
            }
        }

        public void Navigate(string URL, ref object Flags, ref object TargetFrameName, ref object PostData, ref object Headers)
        {
            Load(new HttpRequestMessage(HttpMethod.Get, URL));
        }

        public void Quit()
        {
            httpClient.Dispose();
            oDocument = null;
        }

        //
        // Sends the request and shows the answer, whatever its status, as the new page
        //
        internal void Load(HttpRequestMessage oRequest)
        {
            Busy = true;
            ReadyState = tagREADYSTATE.READYSTATE_LOADING;
            try
            {
                HttpResponseMessage oResponse = httpClient.SendAsync(oRequest).GetAwaiter().GetResult();
                string sHtml = oResponse.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                oDocument = new mshtml.HTMLDocumentClass(this, oResponse.RequestMessage.RequestUri, sHtml);
                ReadyState = tagREADYSTATE.READYSTATE_COMPLETE;
            }
            finally
            {
                Busy = false;
            }
        }
    }
}
