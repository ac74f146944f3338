/*
 * Holds the folder paths, site addresses, form control names and page texts that the agent matches
 * against, each with a built-in default. InitializeWebScript overrides any of them from an XML
 * file at a fixed path, if that file exists. Each start element is handed to ProcessXmlElement,
 * which matches its name against the tag constants and replaces the matching field with the
 * element's text. Settings that are absent keep their defaults, and callers must run
 * InitializeWebScript before reading the fields if overrides are to apply.
 */
using System.IO;
using System.Xml;

namespace WebEcs
{
	public class WebScript
	{
		/// <summary>
		/// Optional override file. When it is absent, every field keeps the default assigned below.
		/// </summary>
		const string HEALTH_NE_SCRIPT_FILE = @"c:\norrimex\ecs\HealthNe\HealthNeScript.ccs";

   		//xml tags for script
		const string SCRIPT_VERSION = @"ScriptVersion";
		/// <summary>
		/// Element names compared with == against the reader's Name, so they are case-sensitive and
		/// must match the script file exactly.
		/// </summary>
		const string UPLOAD_DIRECTORY = @"UploadDirectory";
		const string DOWNLOAD_DIRECTORY = @"DownloadDirectory";
		const string HNE_DIRECT_URL = @"Url";
		const string HNE_DIRECT_LOGIN_URL = @"LoginUrl";
		const string HNE_DIRECT_DOMAIN = @"DirectDomain";
		const string HNE_DIRECT_HOST = @"DirectHost";
		const string HNE_UPLOAD_URL = @"UploadUrl";
		const string HNE_UPLOAD_DOMAIN = @"UploadDomain";
		const string HNE_UPLOAD_HOST = @"UploadHost";
		const string LOGIN_FORM_NAME = @"LoginFormName";
		const string LOGIN_NAME_EDITBOX = @"LoginNameEditBox";
		const string PASSWORD_EDITBOX = @"PasswordEditBox";
		const string LOGIN_BUTTON = @"LoginButton";
		const string HOME_PAGE_TITLE = @"HomePageTitle";
		const string UPLOAD_PAGE_LINK = @"UploadPageLink";
		const string UPLOAD_PAGE_TITLE = @"UploadPageTitle";
		const string UPLOAD_PAGE_MESSAGE = @"UploadPageMessage";
		const string UPLOAD_FILE_EDITBOX = @"UploadFileEditBox";
		const string UPLOAD_FILE_BUTTON = @"UploadFileButton";
		const string INVALID_FILE_MESSAGE = @"InvalidFileMessage";
		const string UPLOAD_SUCCESS_MESSAGE = @"UploadSuccessMessage";
		const string BROWSER_CLOSE_BUTTON = @"BrowserCloseButton";
		const string LOGOUT_BUTTON =	@"LogoutButton";

		/// <summary>
		/// Public fields read directly by HealthNeMain once InitializeWebScript has run.
		/// </summary>
		public string sVersion = "0";
		/// <summary>
		/// Folder paths keep a trailing backslash. HealthNeMain creates either folder if it is
		/// missing.
		/// </summary>
		public string sUploadDirectory = @"c:\norrimex\ecs\HealthNewEngland\Upload\";
		public string sDownloadDirectory = @"c:\norrimex\ecs\HealthNewEngland\Download\";
		public string sHneDirectUrl = @"https://www.hnedirect.com/";
		public string sHneDirectLoginUrl = @"https://www.hnedirect.com/login/";
		public string sHneDirectDomain = @"hnedirect.com";
		public string sHneDirectHost = @"www";
		public string sHneUploadUrl = @"https://www.hnedirect.com/Provider/CFT.aspx";
		public string sHneUploadDomain = @"hnedirect.com";
		public string sHneUploadHost = @"www";
		public string sLoginFormName = @"aspnetForm";
		/// <summary>
		/// Form control names must match the live page markup. The upload edit box uses underscores
		/// as separators, while the other control names use dollar signs.
		/// </summary>
		public string sLoginNameEditBox = @"ctl00$ContentPlaceHolder1$LoginName";
		public string sPasswordEditBox = @"ctl00$ContentPlaceHolder1$Password";
		public string sLoginButton = @"ctl00$ContentPlaceHolder1$LoginButton";
		/// <summary>
		/// Compared for exact, case-sensitive equality with the page title after login to decide
		/// success.
		/// </summary>
		public string sHomePageTitle = @"HNE Direct Provider";
		public string sUploadPageLink = @"Claims File Transfer";
		public string sUploadPageTitle = @"Claims File Transfer";
		/// <summary>
		/// Searched for in the page to confirm the upload page loaded.
		/// </summary>
		public string sUploadPageMessage = @"Please browse to the file you would like to send to HNE.";
		public string sUploadFileEditBox = @"ctl00_ContentPlaceHolder1_ruCFTfile0";
		public string sUploadFileButton = @"ctl00$ContentPlaceHolder1$btnSubmit";	
		public string sInvalidFileMessage = @"The file you tried to submit is not valid.";
		/// <summary>
		/// Only finding this text after submit causes the local file to be deleted.
		/// </summary>
		public string sUploadSuccessMessage = @"The claim you have just entered has been submitted to Health New England.";
		public string sBrowserCloseButton = @"MsgBox1:CloseButton";
		public string sLogoutButton = @"Log Out";

		/// <summary>
		/// Reads the script only if it exists; with no file, every field stays at its default.
		/// </summary>
		public void InitializeWebScript()
		{
			if(File.Exists(HEALTH_NE_SCRIPT_FILE))
			{

				XmlTextReader xtrReader = new XmlTextReader(HEALTH_NE_SCRIPT_FILE);
				xtrReader.XmlResolver = null;

				// The first Read consumes the document's first node, normally the declaration. A
				// setting written as that very first node would not be processed.
				xtrReader.Read();
				//cycle through XML
				while(xtrReader.Read())
				{
					//check for elements
					if(xtrReader.IsStartElement())
					{
						// The reader sits on the start element when handed over, and
						// ProcessXmlElement advances it past the element's text.
						ProcessXmlElement(xtrReader);
					}
				}

				xtrReader.Close();
			}
		}
		
		/// <summary>
		/// Compares the current element's name with every tag constant in turn, and at most one
		/// matches because the names differ. Read moves onto the element's text and ReadString
		/// returns it, so a tag repeated in the file ends with its last value.
		/// </summary>
		public void ProcessXmlElement(XmlTextReader xtrReader)
		{
			//script version
			if(xtrReader.Name == SCRIPT_VERSION)
			{
				xtrReader.Read();
				sVersion = xtrReader.ReadString();
			}
			
			//upload download directory
			if(xtrReader.Name == UPLOAD_DIRECTORY)
			{
				xtrReader.Read();
				// Overrides change which folder files are uploaded from. HealthNeMain creates the
				// folders only after this has run, so an overridden path is created too.
				sUploadDirectory = xtrReader.ReadString();
			}
			if(xtrReader.Name == DOWNLOAD_DIRECTORY)
			{
				xtrReader.Read();
				sDownloadDirectory = xtrReader.ReadString();
			}
			
			//website urls
			if(xtrReader.Name == HNE_DIRECT_URL)
			{
				xtrReader.Read();
				sHneDirectUrl = xtrReader.ReadString();
			}
			if(xtrReader.Name == HNE_DIRECT_LOGIN_URL)
			{
				xtrReader.Read();
				// This address is what NavigateToWebsite opens and then checks for the not-found
				// page.
				sHneDirectLoginUrl = xtrReader.ReadString();
			}
			if(xtrReader.Name == HNE_DIRECT_DOMAIN)
			{
				xtrReader.Read();
				sHneDirectDomain = xtrReader.ReadString();
			}
			if(xtrReader.Name == HNE_DIRECT_HOST)
			{
				xtrReader.Read();
				sHneDirectHost = xtrReader.ReadString();
			}
			if(xtrReader.Name == HNE_UPLOAD_URL)
			{
				xtrReader.Read();
				sHneUploadUrl = xtrReader.ReadString();
			}
			if(xtrReader.Name == HNE_UPLOAD_DOMAIN)
			{
				xtrReader.Read();
				sHneUploadDomain = xtrReader.ReadString();
			}
			if(xtrReader.Name == HNE_UPLOAD_HOST)
			{
				xtrReader.Read();
				sHneUploadHost = xtrReader.ReadString();
			}
			
			//login form names and button
			if(xtrReader.Name == LOGIN_FORM_NAME)
			{
				xtrReader.Read();
				sLoginFormName = xtrReader.ReadString();
			}
			if(xtrReader.Name == LOGIN_NAME_EDITBOX)
			{
				xtrReader.Read();
				sLoginNameEditBox = xtrReader.ReadString();
			}
			if(xtrReader.Name == PASSWORD_EDITBOX)
			{
				xtrReader.Read();
				sPasswordEditBox = xtrReader.ReadString();
			}
			if(xtrReader.Name == LOGIN_BUTTON)
			{
				xtrReader.Read();
				sLoginButton = xtrReader.ReadString();
			}
			if(xtrReader.Name == HOME_PAGE_TITLE)
			{
				xtrReader.Read();
				// Replacing this changes the exact title LoginToWebsite requires for a successful
				// login.
				sHomePageTitle = xtrReader.ReadString();
			}
    		
			//upload page names and button
			if(xtrReader.Name == UPLOAD_PAGE_LINK)
			{
				xtrReader.Read();
				sUploadPageLink = xtrReader.ReadString();
			}
			if(xtrReader.Name == UPLOAD_PAGE_TITLE)
			{
				xtrReader.Read();
				sUploadPageTitle = xtrReader.ReadString();
			}
			if(xtrReader.Name == UPLOAD_PAGE_MESSAGE)
			{
				xtrReader.Read();
				sUploadPageMessage = xtrReader.ReadString();
			}
			if(xtrReader.Name == UPLOAD_FILE_EDITBOX)
			{
				xtrReader.Read();
				sUploadFileEditBox = xtrReader.ReadString();
			}
			if(xtrReader.Name == UPLOAD_FILE_BUTTON)
			{
				xtrReader.Read();
				sUploadFileButton = xtrReader.ReadString();
			}
			if(xtrReader.Name == INVALID_FILE_MESSAGE)
			{
				xtrReader.Read();
				sInvalidFileMessage = xtrReader.ReadString();
			}
			if(xtrReader.Name == UPLOAD_SUCCESS_MESSAGE)
			{
				xtrReader.Read();
				// Replacing this changes the text that must appear after submit before a file
				// counts as uploaded and is deleted.
				sUploadSuccessMessage = xtrReader.ReadString();
			}
			if(xtrReader.Name == BROWSER_CLOSE_BUTTON)
			{
				xtrReader.Read();  
				sBrowserCloseButton = xtrReader.ReadString();
			}
			if(xtrReader.Name == LOGOUT_BUTTON)
			{
				xtrReader.Read();
				sLogoutButton = xtrReader.ReadString();
			}
		} //end process Xml element
	}
}
