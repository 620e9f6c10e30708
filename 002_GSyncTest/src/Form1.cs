/*
 * Test form that drives the calendar sync code by hand: each button reads the user ID, password
 * and calendar URL boxes and calls one static or instance entry point on GoogleSync, then writes
 * the result into a text box. The Sync button runs a full settings-driven synchronize, while the
 * other buttons exercise single steps such as listing calendars, reading events, deleting an item,
 * reading one item's details or creating test events. The Authenticate button bypasses GoogleSync
 * entirely: it posts the credentials to the ClientLogin endpoint and uses the returned token to
 * fetch the calendar feed directly.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using DORLEMEXSupport;
using System.Xml;
using System.Net;
using System.IO;
using DORLEMEXSupport.Support;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

namespace GSyncTest
{
    public partial class Form1 : System.Windows.Forms.Form
    {

        // Constructors

        public Form1()
        {
            // This call is required by the Windows Form Designer.
            InitializeComponent();
            // Field initializers run before this body, so certPolicy already exists here;
            // assigning it to ServicePointManager sets the certificate policy for every web
            // request the process makes afterwards, including those made inside GoogleSync.
            ServicePointManager.CertificatePolicy = certPolicy;
        }

        private XmlDocument settingsXML = new XmlDocument();
        private XmlDocument responseXML;
        private XmlElement requestXML;
        private XmlDocument responseItemsXML;
        private XmlElement folderXML;
        private XmlElement foldersXML;
        private XmlElement eventsXML;
        /// <summary>
        /// Levels are ordered so a larger value means more output, from errors only at 0 up to
        /// extreme at 3.
        /// </summary>
        public enum loggingLevel
        {
            errors = 0,
            abbreviated = 1,
            detail = 2,
            extreme = 3,
        }

        private bool manualMode = false;
        private bool mbSuccessfulLogin;
        private string msLoggingKey = "";
        private long mlUserKey;
        private long mlCompanyKey;
        private bool mbDebug = false;
        private string msWebURL = "localhost/dorlemex105/dataexchange";
        private string msWebUserID = "webuser";
        private string msWebPassword = "YOUR_PASSWORD";
        private string msWebSSL = "";
        private string msWebPort = "80";
        private string msSystemEmail = "";
        private bool mbExSSL = false;
        private string msGoogleUserID = "";
        private string msGooglePassword = "";
        private string msDORLEMEXUserID = "";
        public bool inProcess = false;
        private const int MODE_CONTACT = 1;
        private const int MODE_EVENT = 2;
        private const string AUTH_KEY = "YOUR_AUTH_KEY";
        public delegate void updateStatusMessage(string message);


        private DORLEMEXSupport.Support.Utilities.CertAllPolicy certPolicy = new DORLEMEXSupport.Support.Utilities.CertAllPolicy();
        /// <summary>
        /// The text box and application object are passed by ref, so GoogleSync may replace them;
        /// txtWatch is reassigned afterwards to pick up any replacement. Synchronization only runs
        /// if loadSettings reports success.
        /// </summary>
        private void cmdSync_Click(object sender, System.EventArgs e)
        {
            txtWatch.Text = "";
            TextBox watch = txtWatch;
            object app = My.MyProject.Application;
            GoogleSync g = new GoogleSync(ref watch, ref app);
            txtWatch = watch;
            if (g.loadSettings())
            {
                object syncData = null;
                g.synchronize("manual", ref syncData, 1);
            }
        }

        /// <summary>
        /// DoEvents lets the form repaint and show each message while a long operation is still
        /// running on the UI thread.
        /// </summary>
        public void updateWatchArea(string message)
        {
            txtWatch.Text += message + "\r\n";
            Application.DoEvents();
        }

        /// <summary>
        /// Returns null for the sentinel date it compares against. Month, day, hour and minute are
        /// zero-padded to two digits: month 3, day 7, hour 9, minute 5 give the date part plus "03"
        /// and "07", then "T0905" and "00Z". Seconds are always written as 00, and Value is not
        /// converted to UTC before "Z" is added.
        /// </summary>
        private string FormatICSDate(DateTime Value, bool IncludeTime = true)
        {
            string result = null;
            // Formats a date value to the ICS standard

            if (DateTime.Compare(Value, Conversions.ToDate("1/1/1900")) != 0)
            {
                result = Conversions.ToString(Value.Year);
                if (Value.Month < 10)
                    result += "0" + Conversions.ToString(Value.Month);
                else
                    result += Conversions.ToString(Value.Month);
                if (Value.Day < 10)
                    result += "0" + Conversions.ToString(Value.Day);
                else
                    result += Conversions.ToString(Value.Day);
                if (IncludeTime)
                {
                    result += "T";
                    if (Value.Hour < 10)
                        result += "0" + Conversions.ToString(Value.Hour);
                    else
                        result += Conversions.ToString(Value.Hour);
                    if (Value.Minute < 10)
                        result += "0" + Conversions.ToString(Value.Minute);
                    else
                        result += Conversions.ToString(Value.Minute);
                    result += "00Z";
                }
            }

            return result;
        }

        private void cmdGetEvents_Click(object sender, System.EventArgs e)
        {
            XmlDocument temp = new XmlDocument();
            // The URL is escaped so characters such as & or < cannot break the XML; lastSync is
            // left empty.
            temp.LoadXml("<folder><name>Test CalDAV2</name><folderID>" + System.Security.SecurityElement.Escape(txtCalendarURL.Text) + "</folderID><type>tCalendar</type><lastSync/></folder>");
            txtWatch.Text = GoogleSync.manualGetEvents((XmlElement)temp.SelectSingleNode("folder"), txtUserID.Text, txtPassword.Text);
        }

        private void cmdGetCalendars_Click(object sender, System.EventArgs e)
        {
            txtWatch.Text = GoogleSync.manualGetGoogleFolders(txtUserID.Text, txtPassword.Text);
        }

        private void Button1_Click(object sender, System.EventArgs e)
        {
            responseItemsXML = new XmlDocument();
            txtDelResults.Text = "";
            // <response><folder><delete><event><dataStoreItemID> == the XML edit for deleting
            responseItemsXML.LoadXml("<response><folder><delete><event><dataStoreItemID>" + System.Security.SecurityElement.Escape(txtDelInput.Text) + "</dataStoreItemID></event></delete></folder></response>");
            GoogleSync.processResponse(responseItemsXML, txtUserID.Text, txtPassword.Text);

            // Set once processResponse returns, whether or not anything was actually deleted.
            txtDelResults.Text = "done";
        }

        private void cmdDetails_Click(object sender, System.EventArgs e)
        {
            GoogleSync.EventDetails eventInfo;
            eventInfo = GoogleSync.getEventDetails(txtUserID.Text, txtPassword.Text, txtDataStoreItem.Text);

            // Lines are appended rather than replacing the text, so repeated lookups accumulate in
            // the box.
            txtDetailInfo.Text += "AllDay: " + eventInfo.allDay + "\r\n";
            txtDetailInfo.Text += "StartDate: " + eventInfo.startDate + "\r\n";
            txtDetailInfo.Text += "EndDate: " + eventInfo.endDate + "\r\n";
            txtDetailInfo.Text += "CreatedDate: " + eventInfo.createdDate + "\r\n";
            txtDetailInfo.Text += "Location: " + eventInfo.location + "\r\n";
            txtDetailInfo.Text += "Subject: " + eventInfo.subject + "\r\n";
            txtDetailInfo.Text += "UpdatedDate: " + eventInfo.updatedDate + "\r\n";
            txtDetailInfo.Text += "UID: " + eventInfo.uid + "\r\n";
            txtDetailInfo.Text += "Visibility: " + eventInfo.visibility + "\r\n";
            txtDetailInfo.Text += "Status: " + eventInfo.status + "\r\n";
            txtDetailInfo.Text += "Recurrence: " + eventInfo.recurrence + "\r\n";

        }

        private void cmdCreateEvent_Click(object sender, System.EventArgs e)
        {
            object selected = cboCreate.SelectedItem;
            // If the user never picks an item, SelectedItem is null, no branch matches and nothing
            // happens.
            if (Equals(selected, "Single Event"))
            {
                GoogleSync.createSingleEvent(txtUserID.Text, txtPassword.Text, txtCalendarURL.Text);
                Interaction.MsgBox("done");
            }
            else if (Equals(selected, "Recurring Event"))
            {
                GoogleSync.createRecurringEvent(txtUserID.Text, txtPassword.Text, txtCalendarURL.Text);
                Interaction.MsgBox("done");
            }
            else if (Equals(selected, "Exception"))
            {
                // An exception event also needs the ID of the recurring event it modifies, taken
                // from txtOriginalID.
                GoogleSync.createExceptionEvent(txtUserID.Text, txtPassword.Text, txtCalendarURL.Text, txtOriginalID.Text);
                Interaction.MsgBox("done");
            }
        }

        private void cmdAuth_Click(object sender, System.EventArgs e)
        {
            string email = txtUserID.Text;
            string passwd = txtPassword.Text;

            try
            {
                // Both credentials are URL-escaped so characters such as & or = cannot split the
                // form body.
                string strPost = "Email=" + Uri.EscapeDataString(email) + "&Passwd=" + Uri.EscapeDataString(passwd) + "&source=" + "CompanyA-syncApp-1&service=" + "cl";

                Common.u = new Utilities();
                string returnData = Common.u.MS_HTTPPost("www.google.com", strPost, "/accounts/ClientLogin", 443, true);
                // Takes everything after the first "Auth" plus its "=" sign, which is 5
                // characters: a reply ending in "Auth=abc" yields the key "abc".
                getCalendars(returnData.Substring(returnData.IndexOf("Auth") + 5, returnData.Length - (returnData.IndexOf("Auth") + 5)));
                return;
            }
            catch (Exception ex)
            {
                Interaction.MsgBox(ex.Message);
            }
        }

        /// <summary>
        /// Sends the ClientLogin token in the Authorization header and shows the raw feed reply in
        /// txtWatch.
        /// </summary>
        private void getCalendars(string key)
        {
            Stream st;
            WebHeaderCollection headers = new WebHeaderCollection();
            HttpWebResponse webResponse;
            StreamReader sr;
            string sreply;
            HttpWebRequest hRequest;

            headers.Add("Authorization", "GoogleLogin auth=" + key);
            hRequest = (HttpWebRequest)WebRequest.Create("https://www.google.com/calendar/feeds/default/owncalendars/full");
            hRequest.Method = "GET";
            hRequest.Headers = headers;
            // Redirects are handled by hand below so the target can be checked before the
            // Authorization header is sent to it.
            hRequest.AllowAutoRedirect = false;
            // 3 * 60 * 1000 = 180000 milliseconds, a three-minute timeout.
            hRequest.Timeout = 3 * 60 * 1000;
            st = hRequest.GetResponse().GetResponseStream();
            sr = new StreamReader(st, System.Text.Encoding.UTF8);
            sreply = sr.ReadToEnd();

            webResponse = (HttpWebResponse)hRequest.GetResponse();
            if (webResponse.StatusDescription.Contains("Moved Temporarily"))
            {
                sr.Close();
                // The Location header is resolved against the original request URI, so a relative
                // redirect still yields an absolute address.
                Uri location = new Uri(hRequest.RequestUri, hRequest.GetResponse().Headers["Location"]);
                hRequest = (HttpWebRequest)WebRequest.Create(location);
                hRequest.Method = "GET";
                // The token header is re-sent only when the redirect target uses HTTPS.
                if (location.Scheme == Uri.UriSchemeHttps)
                    hRequest.Headers = headers;
                hRequest.AllowAutoRedirect = false;
                hRequest.Timeout = 3 * 60 * 1000;

                st = hRequest.GetResponse().GetResponseStream();
                sr = new StreamReader(st, System.Text.Encoding.UTF8);
                sreply = sr.ReadToEnd();
            }

            txtWatch.Text = sreply;
            st.Close();
            sr.Close();
        }
    }
}
