//
// Stand-in for mshtml, the DOM of Internet Explorer's pages, which exists only on Windows. It
// holds only the members that IeDriver calls, over a page parsed by HtmlAgilityPack. A click on
// a link follows it; a click on a form's submit control sends the form by POST, as
// multipart/form-data with the files' contents when the form has a file input, else urlencoded.
//
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using HtmlAgilityPack;

namespace mshtml
{
    public interface IHTMLElement
    {
        string innerText { get; }
        void click();
    }

    public interface IHTMLInputElement
    {
        string value { get; set; }
    }

    public interface IHTMLElementCollection : IEnumerable
    {
        int length { get; }
        /// <summary>
        /// This stub reads only the first argument and turns it into an index, so a non-numeric
        /// name throws and index is ignored. In Internet Explorer, a string name selects elements
        /// by name or id.
        /// </summary>
        object item(object name, object index);
    }

    public interface IHTMLDocument2
    {
        string title { get; }
        IHTMLElement body { get; }
        /// <summary>
        /// This stub lists only a elements that have an href. Internet Explorer's links collection
        /// also holds area elements that have one.
        /// </summary>
        IHTMLElementCollection links { get; }
        /// <summary>
        /// Here the active element is the last element clicked through this stub, or else the body.
        /// In Internet Explorer it follows focus.
        /// </summary>
        IHTMLElement activeElement { get; }
    }

    public interface IHTMLDocument3
    {
        IHTMLElementCollection getElementsByName(string sName);
        IHTMLElement getElementById(string sId);
    }

    public class HTMLDocumentClass : IHTMLDocument2, IHTMLDocument3
    {
        private SHDocVw.InternetExplorer ieBrowser;
        private HtmlDocument oPage = new HtmlDocument();
        private IHTMLElement oActiveElement;

        internal Uri Url { get; private set; }

        internal HTMLDocumentClass(SHDocVw.InternetExplorer ieBrowserIn, Uri oUrl, string sHtml)
        {
            ieBrowser = ieBrowserIn;
            Url = oUrl;
            oPage.LoadHtml(sHtml);
        }

        public string title
        {
            get
            {
                HtmlNode oTitle = oPage.DocumentNode.SelectSingleNode("//title");
                return oTitle == null ? "" : HtmlEntity.DeEntitize(oTitle.InnerText).Trim();
            }
        }

        public IHTMLElement body
        {
            get { return new HTMLElementClass(this, oPage.DocumentNode.SelectSingleNode("//body") ?? oPage.DocumentNode); }
        }

        public IHTMLElementCollection links
        {
            get { return Collect(oPage.DocumentNode.Descendants("a").Where(oNode => oNode.Attributes["href"] != null)); }
        }

        public IHTMLElement activeElement
        {
            get { return oActiveElement ?? body; }
        }

        public IHTMLElementCollection getElementsByName(string sName)
        {
            return Collect(oPage.DocumentNode.Descendants().Where(oNode => oNode.GetAttributeValue("name", null) == sName));
        }

        public IHTMLElement getElementById(string sId)
        {
            HtmlNode oNode = oPage.DocumentNode.Descendants().FirstOrDefault(oCandidate => oCandidate.Id == sId);
            return oNode == null ? null : new HTMLElementClass(this, oNode);
        }

        private IHTMLElementCollection Collect(IEnumerable<HtmlNode> oNodes)
        {
            return new HTMLElementCollectionClass(oNodes.Select(oNode => (object)new HTMLElementClass(this, oNode)).ToList());
        }

        /// <summary>
        /// Clicking a checkbox or radio button changes nothing in this stub, unlike Internet
        /// Explorer, which toggles its checked state.
        /// </summary>
        internal void Click(HTMLElementClass oElement, HtmlNode oNode)
        {
            oActiveElement = oElement;
            string sType = oNode.GetAttributeValue("type", oNode.Name == "button" ? "submit" : "").ToLower();

            if (oNode.Name == "a" && oNode.Attributes["href"] != null)
            {
                ieBrowser.Load(new HttpRequestMessage(HttpMethod.Get, new Uri(Url, HtmlEntity.DeEntitize(oNode.GetAttributeValue("href", "")))));
            }
            else if ((oNode.Name == "input" || oNode.Name == "button") && (sType == "submit" || sType == "image"))
            {
                HtmlNode oForm = oNode.Ancestors("form").FirstOrDefault();
                if (oForm != null)
                {
                    Submit(oForm, oNode);
                }
            }
        }

        //
        // The form's named inputs: the clicked control among the buttons, checked boxes only, and
        // each chosen file read from its path
        //
        private void Submit(HtmlNode oForm, HtmlNode oSubmitter)
        {
            List<KeyValuePair<string, string>> alFields = new List<KeyValuePair<string, string>>();
            List<KeyValuePair<string, string>> alFiles = new List<KeyValuePair<string, string>>();
            bool bHasFileInput = false;

            // Only input elements are sent, always by POST, with the encoding chosen by whether
            // there is a file input. Internet Explorer also sends select and textarea values and
            // follows the form's method and enctype.
            foreach (HtmlNode oInput in oForm.Descendants("input"))
            {
                string sName = oInput.GetAttributeValue("name", "");
                string sType = oInput.GetAttributeValue("type", "text").ToLower();
                string sValue = HtmlEntity.DeEntitize(oInput.GetAttributeValue("value", ""));

                bHasFileInput |= sType == "file";
                if (sName.Length == 0 || ((sType == "submit" || sType == "image" || sType == "button" || sType == "reset") && oInput != oSubmitter)
                    || ((sType == "checkbox" || sType == "radio") && oInput.Attributes["checked"] == null))
                {
                    continue;
                }
                if (sType == "file")
                {
                    if (sValue.Length > 0)
                    {
                        alFiles.Add(new KeyValuePair<string, string>(sName, sValue));
                    }
                }
                else
                {
                    alFields.Add(new KeyValuePair<string, string>(sName, sValue));
                }
            }

            HttpContent oContent;
            if (bHasFileInput)
            {
                MultipartFormDataContent oMultipart = new MultipartFormDataContent();
                foreach (KeyValuePair<string, string> oField in alFields)
                {
                    oMultipart.Add(new StringContent(oField.Value), oField.Key);
                }
                foreach (KeyValuePair<string, string> oFile in alFiles)
                {
                    oMultipart.Add(new ByteArrayContent(File.ReadAllBytes(oFile.Value)), oFile.Key, Path.GetFileName(oFile.Value));
                }
                oContent = oMultipart;
            }
            else
            {
                oContent = new FormUrlEncodedContent(alFields);
            }

            Uri oAction = new Uri(Url, HtmlEntity.DeEntitize(oForm.GetAttributeValue("action", "")));
            ieBrowser.Load(new HttpRequestMessage(HttpMethod.Post, oAction) { Content = oContent });
        }
    }

    internal class HTMLElementClass : IHTMLElement, IHTMLInputElement
    {
        private HTMLDocumentClass oDocument;
        private HtmlNode oNode;

        internal HTMLElementClass(HTMLDocumentClass oDocumentIn, HtmlNode oNodeIn)
        {
            oDocument = oDocumentIn;
            oNode = oNodeIn;
        }

        public string innerText
        {
            get { return HtmlEntity.DeEntitize(oNode.InnerText); }
        }

        public string value
        {
            get { return HtmlEntity.DeEntitize(oNode.GetAttributeValue("value", "")); }
            set { oNode.SetAttributeValue("value", HtmlEntity.Entitize(value, true, true)); }
        }

        public void click()
        {
            oDocument.Click(this, oNode);
        }
    }

    internal class HTMLElementCollectionClass : IHTMLElementCollection
    {
        private List<object> alElements;

        internal HTMLElementCollectionClass(List<object> alElementsIn)
        {
            alElements = alElementsIn;
        }

        public int length
        {
            get { return alElements.Count; }
        }

        public object item(object name, object index)
        {
            return alElements[Convert.ToInt32(name)];
        }

        public IEnumerator GetEnumerator()
        {
            return alElements.GetEnumerator();
        }
    }
}
