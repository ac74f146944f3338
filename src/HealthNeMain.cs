/*
 * Runs one unattended claims-transfer session, entirely inside the constructor. It reads login and
 * mode settings from a startup XML file and deletes that file, then loads page settings through
 * WebScript, creates the transfer folders and applies browser and registry setup. It then branches
 * on the transmit mode. Mode "2" shows a Windows Forms viewer. Modes "0" and "1" drive the browser
 * through navigate, login, open the upload page, upload each file and log out. Each step returns
 * false to stop the chain. The fields filled at startup and the webScript and ieDriver objects are
 * shared by every step method, so they must be set before those methods run.
 */
using System;
using System.Collections;
using System.IO;
using System.Xml;
using System.Threading;
using WebEcs;
using static WebEcs.AutoDialog;

namespace WebEcs
{
	/// <summary>
	/// Step methods read the fields below, which the constructor fills before calling any of them.
	/// </summary>
	public class HealthNeMain : WebEcsBase
	{
		/// <summary>
		/// Created only in transmit modes "0" and "1", so the navigation, login, upload and logout
		/// methods are only meaningful after that branch has created it.
		/// </summary>
		public IeDriver ieDriver;
		public WebScript webScript;
		public AutoIePopUp autoIePopUp;
		public CheckForUserAbort checkUserAbort;

		/// <summary>
		/// Extensions to download. Repeated download-type tags in the startup script fill it, and
		/// the constructor adds a single default when none were given.
		/// </summary>
		ArrayList alDownloadTypeList = new ArrayList();
		ArrayList alFileDownloadList = new ArrayList();
		
		string sLogin = "";
		string sPassword = "";
		string sNewPassword = "";
		/// <summary>
		/// These defaults apply when the startup script lacks the tag. An empty transmit mode
		/// matches no branch in the constructor, so the agent goes straight to QuitWebAgent.
		/// </summary>
		string sRunMode = "0";
		string sTransmitMode = "";
		string sDownloadFrom = "";
		string sDownloadThru = "";

		/// <summary>
		/// Incremented once for each file confirmed by the upload success message.
		/// </summary>
		int iFilesUploaded;
		int iFilesDownloaded;
		
		[STAThread]
		static void Main(string[] args) 
		{
			// Constructing the object is the whole run. STAThread is needed because the Windows
			// Forms and browser automation paths run on this thread.
			new HealthNeMain();
		}
		
		public HealthNeMain()
		{
			WriteActivityFile("Health New England Web ECS Started");
			WriteCaptureFile("Health New England Web ECS Started", 1);

			//get the information for this agent set when this agent was started.
			WriteCaptureFile("Getting agent startup information from Norrimex", 0);
			if (File.Exists(WEB_ECS_STARTUP_SCRIPT))
			{
				GetStartupInformation();
				// The script is deleted as soon as it is read, so a rerun without a fresh script
				// takes the branch below and stops.
				File.Delete(WEB_ECS_STARTUP_SCRIPT);
			}
			//if there is no startup script, log it and stop
			else
			{
				WriteCaptureFile("Agent startup script not found", 0);
				// Returning here skips QuitWebAgent, so no done file is written for this run.
				return;
			}
			
			// Example: with no download-type tags and transmit mode "4", the list becomes
			// [".835"]; any other mode, including empty, gives [".997"]. If any tags were present,
			// the list is left as read.
			if (alDownloadTypeList.Count == 0)
			{
				if (sTransmitMode.Equals("4"))
				{
					alDownloadTypeList.Add(".835");
				}
				else
				{
					alDownloadTypeList.Add(".997");
				}
			}
			
			WriteCaptureFile("Initializing Web Script", 0);
			webScript = new WebScript();
			// Must run before the directory checks and registry calls below, because they read
			// paths and hosts that the script file may override.
			webScript.InitializeWebScript();
			
			if (!Directory.Exists(webScript.sUploadDirectory))
			{
				Directory.CreateDirectory(webScript.sUploadDirectory);
			}
			
			if (!Directory.Exists(webScript.sDownloadDirectory))
			{
				Directory.CreateDirectory(webScript.sDownloadDirectory);
			}
			
			//initialize the operating system specifics
			if (InitializeOsSpecifics())
			{		
				// Browser setup happens before either transmit branch. If InitializeOsSpecifics
				// returns false, nothing else runs, not even QuitWebAgent.
				SetDownloadDirectoryInRegistry(webScript.sDownloadDirectory);
				SetWebsiteAsTrustedSiteInRegistry(webScript.sHneDirectHost, webScript.sHneDirectDomain);
				SetWebsiteAsTrustedSiteInRegistry(webScript.sHneUploadHost, webScript.sHneUploadDomain);
				DisableIePopupBlocker();
				
				//claims check/redits
				if (sTransmitMode.Equals("2"))
				{
					// Both calls must come before the first form is created. Application.Run then
					// blocks until the viewer form closes, and only after that is LoginSuccess
					// read.
					System.Windows.Forms.Application.EnableVisualStyles();
					System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);

					WebViewer.WebViewerForm webViewerForm = new WebViewer.WebViewerForm(sLogin, sPassword);
					System.Windows.Forms.Application.Run(webViewerForm);
					
					if (webViewerForm.LoginSuccess == false)
					{
						WriteErrorFile("Login was unsuccessful, login name and/or password is invalid", USER_LOGIN_ERROR);						
					}
				}
				
				//Claims uploads and direct messages
				else if (sTransmitMode.Equals("0") || sTransmitMode.Equals("1"))
				{
					WriteCaptureFile("Initializing IE driver", 0);
					ieDriver = new IeDriver();
					ieDriver.InitializeCaptureLog(this.XmlCaptureWriter);
					CheckIfAndMakeIeVisible(ieDriver);

					//create and initialize the autoIePopUp object
					autoIePopUp = new AutoIePopUp(this, ieDriver);
					checkUserAbort = new CheckForUserAbort(this, ieDriver);

					//navigate to HNE website, Login to website
					if (NavigateToWebsite() && LoginToWebsite())
					{
						//navigate to HNE upload page, Upload Claims File
						if (NavigateToUploadPage())
						{
							// Upload runs only when the upload page showed its expected text.
							// Logout runs after any successful login, whether or not the upload
							// page loaded.
							UploadClaimsFile();
						}

						//logout
						LogoutFromWebsite();	
					}
				}
				//finally quit the agent
				QuitWebAgent();
			}
		}

		public void GetStartupInformation()
		{
			// Clearing XmlResolver stops the reader from fetching external DTDs or entities the
			// file references. The first Read consumes the opening node, normally the XML
			// declaration.
			XmlTextReader xtrReader = new XmlTextReader(WEB_ECS_STARTUP_SCRIPT);
			xtrReader.XmlResolver = null;
			xtrReader.Read();
			while (xtrReader.Read())
			{
				if (xtrReader.IsStartElement())
				{
					// For each recognised start element, Read steps onto its text and ReadString
					// returns that text. Single-value tags overwrite, so the last occurrence wins;
					// download-type tags append, so every occurrence is kept, duplicates included.
					if (xtrReader.Name == LOGIN_NAME_XML_TAG)
					{
						xtrReader.Read();
						sLogin = xtrReader.ReadString();
					}
					if (xtrReader.Name == PASSWORD_XML_TAG)
					{
						xtrReader.Read();
						sPassword = xtrReader.ReadString();
					}
					if (xtrReader.Name == NEW_PASSWORD_XML_TAG)
					{
						xtrReader.Read();
						sNewPassword = xtrReader.ReadString();
					}
					if (xtrReader.Name == RUN_MODE_XML_TAG)
					{
						xtrReader.Read();
						sRunMode = xtrReader.ReadString();
					}
					if (xtrReader.Name == TRANSMIT_MODE_XML_TAG)
					{
						xtrReader.Read();
						sTransmitMode = xtrReader.ReadString();
					}
					if (xtrReader.Name == FILE_DOWNLOAD_TYPE_TAG)
					{
						xtrReader.Read();
						alDownloadTypeList.Add(xtrReader.ReadString());
					}
					if (xtrReader.Name == DOWNLOAD_FROM_XML_TAG)
					{
						xtrReader.Read();
						sDownloadFrom = xtrReader.ReadString();
					}
					if (xtrReader.Name == DOWNLOAD_THRU_XML_TAG)
					{
						xtrReader.Read();
						sDownloadThru = xtrReader.ReadString();
					}
				}
			}

			xtrReader.Close();
		}

		public bool NavigateToWebsite()
		{		
			//catch any exceptions
			try
			{
				WriteActivityFile("Navigating to URL " + webScript.sHneDirectLoginUrl);
				WriteCaptureFile("Navigating to URL " + webScript.sHneDirectLoginUrl, 0);
				ieDriver.NavigateToUrl(webScript.sHneDirectLoginUrl, true);
				// Fixed waits let the page settle before the checks for the certificate-error and
				// not-found pages. Either one returns false, and the caller's && then skips login.
				Thread.Sleep(1000);

				//check for IE 7 security certificate error
				if (CheckForIe7SecurityCertificateError(ieDriver))
				{
					return false;
				}
				//check for url not found error
				if (CheckForUrlNotRetrievedError(ieDriver, webScript.sHneDirectLoginUrl))
				{
					return false;
				}
				
				Thread.Sleep(1000);
				return true;
			}
            catch (Exception e)
            {
            	// Any exception is logged and turned into false, so the constructor skips login,
            	// upload and logout.
            	WriteExceptionError("Cannot access '" + webScript.sHneDirectLoginUrl + "' ", e);
            	return false;
            }
		}


		public bool LoginToWebsite()
		{
			string sLocationName;
			string sErrorMessage;

			//catch any exceptions
			try
			{
				sLocationName = ieDriver.GetLocationName();
				WriteCaptureFile("Navigated to " + sLocationName, 0);
				WriteActivityFile("Logging in to Health New England Direct website");

				WriteCaptureFile("Setting login edit box '" + webScript.sLoginNameEditBox + "' with login '" + sLogin + "'", 0);
				ieDriver.SetEditBoxValue(webScript.sLoginNameEditBox, sLogin);

				// The capture log shows a mask, while the real password is typed into the box.
				WriteCaptureFile("Setting password edit box '" + webScript.sPasswordEditBox + "' with password '********'", 0);
				ieDriver.SetEditBoxValue(webScript.sPasswordEditBox, sPassword);

				WriteCaptureFile("Clicking button '" + webScript.sLoginButton + "' to login to website", 0);
				ieDriver.ClickButton(webScript.sLoginButton, true);
				Thread.Sleep(2000);
				
				// Success is judged only by the page title after a fixed two-second wait. It must
				// equal sHomePageTitle exactly, case included, so a slow page still showing the
				// login title counts as a failed login.
				sLocationName = ieDriver.GetLocationName();
				WriteCaptureFile("Page after login " + sLocationName, 0);

				//verify Home Page has loaded after login
				if (sLocationName.Equals(webScript.sHomePageTitle))
				{
					WriteActivityFile("Login was successful, loaded home page " + webScript.sHomePageTitle);
					WriteCaptureFile("Login was successful, loaded home page " + webScript.sHomePageTitle, 0);
					return true;
				}
				//error logging in
				else
				{
					WriteActivityFile("Login was unsuccessful, home page " + webScript.sHomePageTitle + " failed to load");
					WriteCaptureFile("Login was unsuccessful, home page " + webScript.sHomePageTitle + " failed to load", 0);
				}
				
				// Any title mismatch is reported as bad credentials with USER_LOGIN_ERROR,
				// whatever the actual cause.
				WriteErrorFile("Login was unsuccessful, login name and/or password is invalid", USER_LOGIN_ERROR);
				return false;
			}
			catch (Exception e)
			{
				WriteExceptionError("Cannot login to website", e);
				return false;
			}
		}
		
		public bool NavigateToUploadPage()
		{
			//catch any exceptions
			try
			{
				//navigate to claim page
				WriteActivityFile("Navigating to '" + webScript.sHneUploadUrl + "' for file upload page");
				WriteCaptureFile("Navigating to '" + webScript.sHneUploadUrl + "' for file upload page", 0);
				ieDriver.NavigateToUrl(webScript.sHneUploadUrl);
				// Fixed five-second wait. The page counts as loaded only if sUploadPageMessage
				// appears in it; sUploadPageTitle is used only in log text.
				Thread.Sleep(5000);
				
				if (ieDriver.CheckPageForMessage(webScript.sUploadPageMessage))
				{
					WriteActivityFile("Successfully loaded Claims File Upload page " + webScript.sUploadPageTitle);
					WriteCaptureFile("Successfully loaded Claims File Upload page " + webScript.sUploadPageTitle, 0);
					return true;
				}
				//error upload page not found
				else
				{
					WriteActivityFile("Claims File Upload page " + webScript.sUploadPageTitle + " failed to load");
					WriteCaptureFile("Claims File Upload page " + webScript.sUploadPageTitle + " failed to load", 0);
				}
				return false;
			}
			catch (Exception e)
			{
				WriteExceptionError("Cannot navigate to '" + webScript.sUploadPageTitle + "' ", e);
				return false;
			}
		}
		
		public bool UploadClaimsFile()
		{
			DirectoryInfo diFileIn;
			FileInfo[] fiFileArray;
			string sIdWebTransferFile;
			AutoFileUpload autoFileUpload;
			
			//catch and report any exceptions
			try
			{
				//upload claims files
				diFileIn = new DirectoryInfo(webScript.sUploadDirectory);
				// Every file in the upload folder is attempted, in the order GetFiles returns
				// them. An empty folder returns true with nothing done.
				fiFileArray = diFileIn.GetFiles("*.*");
				//go thru list of files to be uploaded
				foreach (FileInfo fiFile in fiFileArray)
				{
					sIdWebTransferFile = fiFile.FullName;
					WriteActivityFile("Attempting to upload file '" + sIdWebTransferFile + "'");
					WriteCaptureFile("Attempting to upload file '" + sIdWebTransferFile + "'", 0);
					Thread.Sleep(1000);

					//create file upload object
					autoFileUpload = new AutoFileUpload(this, ieDriver, sIdWebTransferFile);

					//wait one second for dialog to load, then send filename, return
					WriteCaptureFile("Setting edit box '" + webScript.sUploadFileEditBox + "' with upload file '" + sIdWebTransferFile + "'", 0);
					// The AutoFileUpload object is created before the edit box is clicked and
					// filled with the path. WaitForFileUpload(30) is called afterwards, and
					// one-second sleeps separate each browser step.
					ieDriver.ClickAndSetEditBox(webScript.sUploadFileEditBox, sIdWebTransferFile);
					Thread.Sleep(1000);					
					autoFileUpload.WaitForFileUpload(30);
					Thread.Sleep(1000);
						
					WriteCaptureFile("Clicking send button '" + webScript.sUploadFileButton + "' to upload file", 0);
					ieDriver.ClickButton(webScript.sUploadFileButton, true);
					Thread.Sleep(1000);
					
					// The invalid and success checks are independent. An invalid file is logged
					// and, since the page lacks the success text, also reaches the else branch;
					// only the success text leads to deletion.
					if (ieDriver.CheckPageForMessage(webScript.sInvalidFileMessage))
					{
						WriteActivityFile("File '" + sIdWebTransferFile + "' is invalid");
						WriteCaptureFile("File '" + sIdWebTransferFile + "' is invalid", 0);
					}
					if (ieDriver.CheckPageForMessage(webScript.sUploadSuccessMessage))
					{
						WriteActivityFile("File '" + sIdWebTransferFile + "' was successfully uploaded");
						WriteCaptureFile("File '" + sIdWebTransferFile + "' was successfully uploaded", 0);
						iFilesUploaded++;
						Thread.Sleep(1000);
						WriteActivityFile("Deleting '" + sIdWebTransferFile + "' from Norrimex upload folder");
						WriteCaptureFile("Deleting '" + sIdWebTransferFile + "' from Norrimex upload folder", 0);
						// The local file is deleted only after the success text is seen, so
						// unconfirmed files stay in the folder and are attempted again on the next
						// run.
						fiFile.Delete();
					}
					else
					{
						WriteCaptureFile("Upload may not have been successful", 0);
					}
				}

				return true;
			}
			catch (Exception e)
			{
				// An exception ends the loop. Files confirmed before it are already deleted, and
				// the rest stay in the folder.
				WriteExceptionError("Could not upload file via post", e);
				return false;
			}
			
		}

		public bool LogoutFromWebsite()
		{
			//catch any exceptions
			try
			{
				WriteActivityFile("Logout from Health NewEngland Direct website");
				WriteCaptureFile("Clicking icon '" + webScript.sLogoutButton + "' to logout from website", 0);
				ieDriver.ClickLink(webScript.sLogoutButton, false);
				
				// Fixed wait after clicking logout. Nothing checks that the logout page actually
				// loaded.
				Thread.Sleep(3000);
				return true;
			}
		    catch (Exception e)
		    {
		    	WriteExceptionError("Clicking icon '" + webScript.sLogoutButton + "' to log out from website", e);
		    	return false;
		    }
		}

		public void QuitWebAgent()
		{
			//if error file exists, log agent did NOT finish properly
			if (File.Exists(WEB_ECS_ERROR_FILE))
			{
				// The closing message depends only on whether the error file exists at this point;
				// WriteDoneFile runs in both cases.
				WriteCaptureFile("Health New England Direct Web Agent Did NOT Finish Successfully", 2);
			}
			//otherwise agent finished properly
			else
			{
				WriteCaptureFile("Health New England Direct Web Agent Finished Successfully", 2);
			}
			WriteDoneFile();
		}
	}
}
