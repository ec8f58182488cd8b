/*
 * Checks in the background whether a newer version than the running assembly is published at a
 * given address. The constructor starts a BackgroundWorker whose DoWork only begins an
 * asynchronous web request, so the reply is handled later in OnResponse on a callback thread.
 * OnResponse has ReadVersion parse the XML reply into newVersionNumber and description, and
 * HasHighVersion then compares that number with the running version. Message boxes report a failed
 * check and offer an available update, and they report being up to date only when clicked is true.
 * Accepting the offer raises OnOpenBrowser.
 */
using System.Net;
using System.Xml;
using System.ComponentModel;
using System;
using System.Windows.Forms;
using System.Text;
using System.Reflection;

namespace FENSAVEX.Core
{
    public class CheckUpdate
    {
	    private string CheckPath;
        private string nowVersionNumber = Assembly.GetExecutingAssembly().GetName().Version.ToString();
        private string newVersionNumber;
	    public string description;
        public EventHandler OnOpenBrowser;
        /// <summary>
        /// When false, the up-to-date message is skipped, but failures and update offers are still
        /// shown.
        /// </summary>
        public bool clicked;
        private BackgroundWorker backThread;

        private WebRequest request;
        private XmlReader xmlReader;

        public CheckUpdate(string checkPath, bool isClicked)
        {
            this.CheckPath = checkPath;
            this.clicked = isClicked;
            this.backThread = new BackgroundWorker();
            this.backThread.DoWork += new DoWorkEventHandler(backThread_DoWork);
            this.backThread.RunWorkerCompleted +=new RunWorkerCompletedEventHandler(backThread_RunWorkerCompleted);
            this.backThread.RunWorkerAsync();
            
        }
        private void backThread_DoWork(object sender, DoWorkEventArgs e)
        {
            request = WebRequest.Create(CheckPath);

            request.BeginGetResponse(new AsyncCallback(OnResponse), request);
        
        }
        private void backThread_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
        }
		protected void OnResponse(IAsyncResult ar)
		{
			try
			{
				// The stream is taken before the using block, which disposes the response only
				// after ReadVersion has consumed the stream.
				WebRequest req = (WebRequest)ar.AsyncState; System.Net.WebResponse resp = req.EndGetResponse(ar);System.IO.Stream stm = resp.GetResponseStream(); 
				using (resp)
					this.ReadVersion(stm);
			}
			catch
			{
				// Any failure in the request, the response or ReadVersion ends here, so
				// HasHighVersion only runs after newVersionNumber has been parsed.
				System.Windows.Forms.MessageBox.Show(Localize.GetStr("CheckUpdateNetErrorMsg"), Localize.GetStr("CheckFailed"), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
				return;
			}
			if (HasHighVersion() != true)  // no high version
			{
				if (clicked == true)
				{
					System.Windows.Forms.MessageBox.Show(Localize.GetStr("latestVersionInform"), Localize.GetStr("CheckUpdate"), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
				}
			}
			else  // having high version
			{
				StringBuilder sb = new StringBuilder();
				sb.AppendFormat(Localize.GetStr("NewVersionMsg") + "\r\n", "\n", this.description);
				if (System.Windows.Forms.MessageBox.Show(sb.ToString(), Localize.GetStr("CheckUpdate"), MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
				{  // open update URL
					if (OnOpenBrowser != null)
					{
						OnOpenBrowser(this, new EventArgs());
					}
				}
			}
		}

        public void ReadVersion(System.IO.Stream stm)
        {
            newVersionNumber = null;
            try
            {
                xmlReader = XmlReader.Create(stm);
            }
			catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }

            // ReadElementString moves past the element it reads, so only other nodes need Read. If
            // an element repeats, its last value is kept.
            while (!xmlReader.EOF)
            {
                if (xmlReader.Name == "Number")
                {
                    newVersionNumber = xmlReader.ReadElementString();
                }
                else if (xmlReader.Name == "Description")
                {
                    description = xmlReader.ReadElementString();
                }
                else
                {
                    xmlReader.Read();
                }
            }
            // A reply without a Number, or with a part that is not a number, fails here, inside
            // the caller's try, and not later in HasHighVersion.
            if (newVersionNumber == null)
                throw new Exception("The reply has no version number.");
            foreach (string part in newVersionNumber.Split('.'))
                Convert.ToInt32(part);
        }

        public bool HasHighVersion()
        {
			string[] nowVersionArr = nowVersionNumber.Split('.');
            string[] newVersionArr = newVersionNumber.Split('.');

            for (int i = 0; i < nowVersionArr.Length && i < newVersionArr.Length; i++)
            {
                if (Convert.ToInt32(nowVersionArr[i]) != Convert.ToInt32(newVersionArr[i]))
                {
                    if (Convert.ToInt32(nowVersionArr[i]) < Convert.ToInt32(newVersionArr[i]))
                        return true;
                    else
                        return false;
                }
            }
            return false;
        }
    }
}
