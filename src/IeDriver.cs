/*
 * Runs one Internet Explorer instance, created hidden: it sends the browser to addresses and acts
 * on controls of whatever page its Document holds. Navigation and each control action write a
 * message stamped with the local time into the capture writer set by InitializeCaptureLog, if
 * there is one. The variants asked to wait then poll the browser until the page is complete.
 * Controls are found by name, by id or by trimmed link text, and a lookup that finds nothing
 * throws, naming the page's location. ClickActiveElementFromHwnd reaches a document from a window
 * handle instead, through the NativeWin32 imports.
 */
using System;
using System.Threading;
using System.Xml;
using mshtml;
using SHDocVw;

namespace WebEcs
{
    //
    // Drives Internet Explorer through its automation object and the DOM of the page it shows
    //
    public class IeDriver
    {
        /// <summary>
        /// Name of the registered window message that asks an Internet Explorer server window for
        /// its document.
        /// </summary>
        private const string WM_HTML_GETOBJECT = "WM_HTML_GETOBJECT";
        /// <summary>
        /// Interface ID handed to ObjectFromLresult to ask for the document object.
        /// </summary>
        private const string IID_IHTML_DOCUMENT = "626FC520-A41E-11CF-A731-00A0C9082637";

        private InternetExplorer ieBrowser;
        private XmlTextWriter XmlCaptureWriter;

        public IeDriver()
        {
            ieBrowser = new InternetExplorer();
            // The browser stays hidden until MakeVisible(true) is called.
            ieBrowser.Visible = false;
        }

        //
        // The agent's capture writer: the driver logs its own steps into it, and leaves closing it
        // to the agent
        //
        public void InitializeCaptureLog(XmlTextWriter XmlCaptureWriterIn)
        {
            XmlCaptureWriter = XmlCaptureWriterIn;
        }

        private void WriteWebMessage(string sMessage)
        {
            if (XmlCaptureWriter != null)
            {
                // Locking on the writer itself keeps these entries apart from those of any other
                // code that locks the same shared writer. Flush after each entry keeps the log
                // current if the process stops.
                lock (XmlCaptureWriter)
                {
                    String sTime = "[" + DateTime.Now.ToLongTimeString() + "] ";
                    XmlCaptureWriter.WriteElementString(WebEcsBase.WEBSITE_LOG_MESSAGE, sTime + sMessage);
                    XmlCaptureWriter.Flush();
                }
            }
        }

        public void MakeVisible(bool bVisible)
        {
            ieBrowser.Visible = bVisible;
        }

        public void Quit()
        {
            ieBrowser.Quit();
        }

        public void NavigateToUrl(string sUrl)
        {
            NavigateToUrl(sUrl, false);
        }

        public void NavigateToUrl(string sUrl, bool bWait)
        {
            object oEmpty = null;

            WriteWebMessage("Navigating to '" + sUrl + "'");
            // Navigate starts the load and returns at once; only the bWait path waits for the
            // page.
            ieBrowser.Navigate(sUrl, ref oEmpty, ref oEmpty, ref oEmpty, ref oEmpty);
            if (bWait)
            {
                WaitForPage();
            }
        }

        private void WaitForPage()
        {
            // The loop ends only when the browser is not busy and the document reports complete.
            // There is no time limit, so a page that never completes keeps this loop polling every
            // 100 ms.
            while (ieBrowser.Busy || ieBrowser.ReadyState != tagREADYSTATE.READYSTATE_COMPLETE)
            {
                Thread.Sleep(100);
            }
            WriteWebMessage("Page '" + ieBrowser.LocationName + "' loaded");
        }

        public string GetLocationName()
        {
            return ieBrowser.LocationName;
        }

        //
        // The first element of that name; a control that is not on the page throws
        //
        private IHTMLElement GetElementByName(string sName)
        {
            IHTMLElementCollection oElements = ((IHTMLDocument3)ieBrowser.Document).getElementsByName(sName);

            if (oElements.length == 0)
            {
                throw new Exception("Control '" + sName + "' is not on page '" + ieBrowser.LocationName + "'");
            }
            // Takes the element at index 0, the first match.
            return (IHTMLElement)oElements.item(0, 0);
        }

        public void SetEditBoxValue(string sName, string sValue)
        {
            // The message is logged before the lookup, so an unknown name, or an element that is
            // not an input and fails the cast, still leaves this entry in the log.
            WriteWebMessage("Setting edit box '" + sName + "'");
            ((IHTMLInputElement)GetElementByName(sName)).value = sValue;
        }

        public void ClickButton(string sName, bool bWait)
        {
            WriteWebMessage("Clicking button '" + sName + "'");
            GetElementByName(sName).click();
            if (bWait)
            {
                WaitForPage();
            }
        }

        public void ClickAndSetEditBox(string sId, string sValue)
        {
            // The element is found by id, not by name as in SetEditBoxValue. The click comes
            // before the value is set, so the page's click handling runs first.
            IHTMLElement oElement = ((IHTMLDocument3)ieBrowser.Document).getElementById(sId);

            if (oElement == null)
            {
                throw new Exception("Control '" + sId + "' is not on page '" + ieBrowser.LocationName + "'");
            }
            WriteWebMessage("Clicking and setting edit box '" + sId + "'");
            oElement.click();
            ((IHTMLInputElement)oElement).value = sValue;
        }

        public void ClickLink(string sText, bool bWait)
        {
            foreach (IHTMLElement oLink in ((IHTMLDocument2)ieBrowser.Document).links)
            {
                // Link text is trimmed and compared exactly, case included. The first link that
                // matches is clicked, and links with no text are skipped.
                if (oLink.innerText != null && oLink.innerText.Trim().Equals(sText))
                {
                    WriteWebMessage("Clicking link '" + sText + "'");
                    oLink.click();
                    if (bWait)
                    {
                        WaitForPage();
                    }
                    return;
                }
            }
            throw new Exception("Link '" + sText + "' is not on page '" + ieBrowser.LocationName + "'");
        }

        public bool CheckPageForMessage(string sText)
        {
            string sPageText = ((IHTMLDocument2)ieBrowser.Document).body.innerText;

            // A case-sensitive substring search of the body's text; a body with no text gives
            // false.
            return sPageText != null && sPageText.Contains(sText);
        }

        public bool CheckPageForError(string sText)
        {
            // Runs the same search as CheckPageForMessage.
            return CheckPageForMessage(sText);
        }

        //
        // Clicks the active element of the document behind an "Internet Explorer_Server" window,
        // such as a modal HTML dialog's. It runs inside a window enumeration, so it throws nothing.
        //
        public void ClickActiveElementFromHwnd(IntPtr hWnd)
        {
            try
            {
                UIntPtr lResult;
                object oDocument;
                Guid oDocumentIid = new Guid(IID_IHTML_DOCUMENT);

                int iMessage = NativeWin32.RegisterWindowMessage(WM_HTML_GETOBJECT);
                // Waits at most 1000 ms and gives up early if the window's thread seems hung. A
                // zero result means no document came back, which ends the call quietly.
                NativeWin32.SendMessageTimeout(hWnd, iMessage, IntPtr.Zero, IntPtr.Zero, NativeWin32.SMTO_ABORTIFHUNG, 1000, out lResult);
                if (lResult == UIntPtr.Zero)
                {
                    return;
                }

                NativeWin32.ObjectFromLresult(lResult, ref oDocumentIid, IntPtr.Zero, out oDocument);
                IHTMLDocument2 oHtmlDocument = oDocument as IHTMLDocument2;
                if (oHtmlDocument != null && oHtmlDocument.activeElement != null)
                {
                    WriteWebMessage("Clicking the active element of the dialog");
                    oHtmlDocument.activeElement.click();
                }
            }
            catch (Exception exception)
            {
                WriteWebMessage("Cannot click the active element of the dialog: " + exception.Message);
            }
        }
    }
}
