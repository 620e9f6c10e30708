/*
 * Connects the user's CalDAV calendars with a remote data exchange reached by HTTP POST.
 * loadSettings fills the connection fields from settings.xml in the program folder and must
 * succeed before synchronize runs. synchronize reads every calendar and event, posts them as XML,
 * and hands the answer to processResponse, which PUTs the events to add and DELETEs the ones to
 * remove. Progress goes to the watch text box through log, filtered by the level set at the start
 * of each synchronize. The static manual and create methods serve single actions: they take
 * credentials as arguments but read the server URL from the settings file themselves.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml;
using DORLEMEXSupport.Support;
using Microsoft.VisualBasic.ApplicationServices;

namespace DORLEMEXSupport
{
    // Synchronizes the user's CalDAV calendars with the data exchange, and the tester's manual calls.
    public class GoogleSync
    {
        /// <summary>
        /// Fields read from a VEVENT. Strings stay "" and dates stay DateTime.MinValue when the
        /// property is absent.
        /// </summary>
        public class EventDetails
        {
            public bool allDay;
            public DateTime startDate, endDate, createdDate, updatedDate;
            public string location = "", subject = "", uid = "", visibility = "", status = "", recurrence = "";
        }

        private TextBox watch;
        /// <summary>
        /// Used only to pump messages after each log line, and only when it is a
        /// WindowsFormsApplicationBase.
        /// </summary>
        private object app;
        /// <summary>
        /// Highest level log shows. It is 0 until synchronize sets it, so before that only level-0
        /// messages appear.
        /// </summary>
        private int level;
        private string calendarURL, calendarUserID, calendarPassword, webURL, webUserID, webPassword, userID;
        private short webPort;
        private bool webSSL;

        public GoogleSync(ref TextBox watch, ref object app)
        {
            this.watch = watch;
            this.app = app;
        }

        // The settings file next to the program.
        private static readonly string settingsFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "settings.xml");

        private static string setting(string name, XmlDocument doc = null)
        {
            // Without a loaded document, the file is read again on every call. A missing element
            // throws an XmlException naming it and the file.
            if (doc == null)
                (doc = new XmlDocument()).Load(settingsFile);
            return doc.DocumentElement[name]?.InnerText ?? throw new XmlException("<" + name + "> missing in " + settingsFile);
        }

        public bool loadSettings()
        {
            try
            {
                XmlDocument s = new XmlDocument();
                s.Load(settingsFile);
                calendarURL = setting("calendarURL", s);
                calendarUserID = setting("calendarUserID", s);
                calendarPassword = setting("calendarPassword", s);
                webURL = setting("webURL", s);
                // Parsed as ushort and then cast, so a port above 32767 passes as a negative short
                // with the same 16 bits.
                webPort = (short)ushort.Parse(setting("webPort", s));
                webSSL = bool.Parse(setting("webSSL", s));
                webUserID = setting("webUserID", s);
                webPassword = setting("webPassword", s);
                userID = setting("userID", s);
                return true;
            }
            catch (Exception ex)
            {
                // Any load or parse failure is logged at level 0 and returns false. Fields
                // assigned before the failure keep their new values.
                log(0, "Settings could not be loaded: " + ex.Message);
                return false;
            }
        }

        private void log(int lvl, string message)
        {
            if (lvl > level)
                return;
            // Messages accumulate in the box, and pumping messages lets it repaint so progress
            // shows during a long run.
            watch.Text += message + "\r\n";
            (app as WindowsFormsApplicationBase)?.DoEvents();
        }

        // Posts the user's calendar folders and their events to the data exchange and applies its response.
        public void synchronize(string mode, ref object data, int loggingLevel)
        {
            level = loggingLevel;
            log(1, "Synchronize (" + mode + ") for " + userID);
            try
            {
                XmlDocument request = new XmlDocument();
                // folderID carries the calendar's URL and each event's dataStoreItemID its item
                // URL. These are the values later adds and deletes in the response use.
                request.LoadXml("<request><userID/><folders/></request>");
                request.DocumentElement["userID"].InnerText = userID;
                foreach (string[] cal in CalDav.calendars(calendarURL, calendarUserID, calendarPassword))
                {
                    XmlElement folder = (XmlElement)request.DocumentElement["folders"].AppendChild(request.CreateElement("folder"));
                    folder.InnerXml = "<name/><folderID/><type>tCalendar</type><lastSync/><events/>";
                    folder["name"].InnerText = cal[0];
                    folder["folderID"].InnerText = cal[1];
                    List<string[]> events = CalDav.events(cal[1], calendarUserID, calendarPassword);
                    foreach (string[] ev in events)
                    {
                        EventDetails d = details(ev[1]);
                        XmlElement e = (XmlElement)folder["events"].AppendChild(request.CreateElement("event"));
                        // All-day dates go out as yyyyMMdd and timed ones as UTC yyyyMMddTHHmmssZ,
                        // the same forms ICal.date reads back in processResponse.
                        foreach (string[] f in new[] { new[] { "dataStoreItemID", ev[0] }, new[] { "uid", d.uid }, new[] { "subject", d.subject }, new[] { "startDate", ICal.format(d.startDate, d.allDay ? "yyyyMMdd" : "Z") },
                                     new[] { "endDate", ICal.format(d.endDate, d.allDay ? "yyyyMMdd" : "Z") }, new[] { "allDay", d.allDay ? "true" : "false" }, new[] { "location", d.location } })
                            e.AppendChild(request.CreateElement(f[0])).InnerText = f[1];
                        log(2, "  " + d.uid + " " + d.subject);
                    }
                    log(1, "Calendar " + cal[0] + ": " + events.Count + " events read");
                }
                string post = "userID=" + WebUtility.UrlEncode(webUserID) + "&password=" + WebUtility.UrlEncode(webPassword) + "&request=" + WebUtility.UrlEncode(request.OuterXml);
                int slash = (webURL + "/").IndexOf('/');
                // One shared Utilities is created on first use and reused after.
                Common.u = Common.u ?? new Utilities();
                XmlDocument response = new XmlDocument();
                response.LoadXml(Common.u.MS_HTTPPost(webURL.Substring(0, slash), post, webURL.Substring(slash) == "" ? "/" : webURL.Substring(slash), webPort, webSSL));
                log(1, "Data exchange: " + response.SelectNodes("//add/event").Count + " to add, " + response.SelectNodes("//delete/event").Count + " to delete");
                foreach (string line in processResponse(response, calendarUserID, calendarPassword).Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
                    log(1, line);
                // data is assigned only after the whole exchange succeeded. Any exception leaves
                // it unchanged and is logged at level 0.
                data = response;
                log(1, "Synchronize finished");
            }
            catch (Exception ex)
            {
                log(0, "Synchronize failed: " + ex.Message);
            }
        }

        // Applies a data-exchange response (<response><folder><add|delete><event>...) to the calendar.
        public static string processResponse(XmlDocument response, string user, string password)
        {
            StringBuilder sb = new StringBuilder();
            // Within each folder all adds run before the deletes. Each event has its own try, so a
            // failure is noted in the returned text and the remaining events still run.
            foreach (XmlElement folder in response.SelectNodes("/response/folder"))
            {
                foreach (XmlElement e in folder.SelectNodes("add/event"))
                    try
                    {
                        // "true" in any letter case means all-day. A missing startDate or endDate
                        // becomes DateTime.MinValue through ICal.date.
                        bool allDay = string.Equals(e["allDay"]?.InnerText, "true", StringComparison.OrdinalIgnoreCase);
                        string url = put(folder["folderID"].InnerText, e["uid"].InnerText, ICal.vevent(e["uid"].InnerText, e["subject"]?.InnerText, ICal.date(e["startDate"]?.InnerText), ICal.date(e["endDate"]?.InnerText), allDay, e["location"]?.InnerText), user, password);
                        sb.Append("Added " + url + "\r\n");
                    }
                    catch (Exception ex)
                    {
                        sb.Append("Add " + e["uid"]?.InnerText + " failed: " + ex.Message + "\r\n");
                    }
                foreach (XmlElement e in folder.SelectNodes("delete/event"))
                    try
                    {
                        CalDav.send("DELETE", itemURL(e["dataStoreItemID"].InnerText), user, password);
                        sb.Append("Deleted " + e["dataStoreItemID"].InnerText + "\r\n");
                    }
                    catch (Exception ex)
                    {
                        sb.Append("Delete " + e["dataStoreItemID"]?.InnerText + " failed: " + ex.Message + "\r\n");
                    }
            }
            return sb.ToString();
        }

        // A dataStoreItemID is the event's URL; a bare path is taken on the calendar server.
        private static string itemURL(string id) => new Uri(new Uri(setting("calendarURL")), id).AbsoluteUri;

        private static string put(string calendarURL, string uid, string vevents, string user, string password)
        {
            string url = new Uri(new Uri(calendarURL.TrimEnd('/') + "/"), uid + ".ics").AbsoluteUri;
            CalDav.send("PUT", url, user, password, ICal.vcalendar(vevents), null, "text/calendar; charset=utf-8");
            return url;
        }

        public static string manualGetGoogleFolders(string user, string password)
        {
            try
            {
                StringBuilder sb = new StringBuilder("Calendars of " + user + ":\r\n");
                // One line per calendar, name and URL separated by a tab. Errors come back as text
                // instead of being thrown.
                foreach (string[] cal in CalDav.calendars(setting("calendarURL"), user, password))
                    sb.Append(cal[0] + "\t" + cal[1] + "\r\n");
                return sb.ToString();
            }
            catch (Exception ex)
            {
                return "Get calendars failed: " + ex.Message;
            }
        }

        public static string manualGetEvents(XmlElement folder, string user, string password)
        {
            try
            {
                // folder needs name and folderID elements, the shape synchronize builds. Dates
                // print through DateTime.ToString in the current culture.
                StringBuilder sb = new StringBuilder("Events of " + folder["name"].InnerText + ":\r\n");
                foreach (string[] ev in CalDav.events(folder["folderID"].InnerText, user, password))
                {
                    EventDetails d = details(ev[1]);
                    sb.Append(d.uid + "\t" + d.subject + "\t" + d.startDate + "\t" + d.endDate + "\t" + ev[0] + "\r\n");
                }
                return sb.ToString();
            }
            catch (Exception ex)
            {
                return "Get events failed: " + ex.Message;
            }
        }

        private static EventDetails details(string ics)
        {
            List<string[]> ev = ICal.master(ICal.vevents(ics));
            // Only the master VEVENT is read, so a recurring event's exceptions don't override its
            // fields. An 8-character DTSTART value is a DATE and marks the event all-day. Without
            // DTSTART, the event counts as timed and starts at DateTime.MinValue.
            string[] start = ICal.prop(ev, "DTSTART");
            return new EventDetails
            {
                allDay = start != null && start[2].Length == 8,
                startDate = ICal.date(start?[2]),
                endDate = ICal.date(ICal.get(ev, "DTEND")),
                createdDate = ICal.date(ICal.get(ev, "CREATED")),
                updatedDate = ICal.date(ICal.get(ev, "LAST-MODIFIED")),
                location = ICal.text(ICal.get(ev, "LOCATION")),
                subject = ICal.text(ICal.get(ev, "SUMMARY")),
                uid = ICal.get(ev, "UID") ?? "",
                visibility = ICal.get(ev, "CLASS") ?? "",
                status = ICal.get(ev, "STATUS") ?? "",
                recurrence = ICal.get(ev, "RRULE") ?? "",
            };
        }

        // Fetches one event by its dataStoreItemID; when it can't, the status tells why.
        public static EventDetails getEventDetails(string user, string password, string dataStoreItemID)
        {
            try
            {
                return details(CalDav.send("GET", itemURL(dataStoreItemID), user, password));
            }
            catch (Exception ex)
            {
                // Every other field keeps its default, so a failed fetch shows an empty UID and
                // the error text as status.
                return new EventDetails { status = ex.Message };
            }
        }

        /// <summary>
        /// Top of the next UTC hour, the given number of days ahead: at 14:20 UTC, nextHour(1) is
        /// 15:00 UTC the next day. At 23:xx the added 24 hours roll into the day after that. Kind
        /// stays Utc, so format writes the time unshifted.
        /// </summary>
        private static DateTime nextHour(int days) => DateTime.UtcNow.Date.AddDays(days).AddHours(DateTime.UtcNow.Hour + 1);

        public static string createSingleEvent(string user, string password, string calendarURL)
        {
            string uid = Guid.NewGuid().ToString();
            return put(calendarURL, uid, ICal.vevent(uid, "Single event", nextHour(1), nextHour(1).AddHours(1), false, "Office"), user, password);
        }

        public static string createRecurringEvent(string user, string password, string calendarURL)
        {
            string uid = Guid.NewGuid().ToString();
            // Ten weekly occurrences, starting at the top of the next hour one day ahead.
            return put(calendarURL, uid, ICal.vevent(uid, "Recurring event", nextHour(1), nextHour(1).AddHours(1), false, "Office", "RRULE:FREQ=WEEKLY;COUNT=10\r\n"), user, password);
        }

        // Adds to the recurring event originalID (its dataStoreItemID, or its UID in calendarURL) an
        // exception: its next not yet changed instance (RECURRENCE-ID), moved one day later.
        public static string createExceptionEvent(string user, string password, string calendarURL, string originalID)
        {
            // An ID containing a slash is an item URL or path; otherwise it is a UID and the item
            // is calendarURL/UID.ics.
            string url = originalID.Contains("/") ? itemURL(originalID) : new Uri(new Uri(calendarURL.TrimEnd('/') + "/"), originalID + ".ics").AbsoluteUri;
            string ics = CalDav.send("GET", url, user, password);
            List<List<string[]>> all = ICal.vevents(ics);
            List<string[]> master = ICal.master(all);
            string[] start = ICal.prop(master, "DTSTART");
            string rule = ICal.get(master, "RRULE") ?? throw new InvalidOperationException(originalID + " is not a recurring event");
            DateTime first = ICal.date(start[2]), instance = first;
            TimeSpan length = ICal.date(ICal.get(master, "DTEND") ?? start[2]) - first;
            Match m = Regex.Match(rule, "INTERVAL=(\\d+)");
            int interval = m.Success ? int.Parse(m.Groups[1].Value) : 1;
            // Steps once per VEVENT already in the object. The first call picks the occurrence
            // after DTSTART, and each later call picks the one after the last exception added. For
            // a weekly series starting at time D, that gives D plus 7 days, then D plus 14 days.
            // Only FREQ and INTERVAL are read, and a FREQ other than daily, weekly or monthly is
            // stepped in years.
            for (int i = 0; i < all.Count; i++)
                instance = rule.Contains("FREQ=DAILY") ? instance.AddDays(interval) : rule.Contains("FREQ=WEEKLY") ? instance.AddDays(7 * interval) : rule.Contains("FREQ=MONTHLY") ? instance.AddMonths(interval) : instance.AddYears(interval);
            // DTSTART's parameters, such as a TZID or VALUE=DATE, are copied, and every date is
            // formatted like DTSTART's value, so RECURRENCE-ID matches the series' own form. The
            // moved instance keeps the master's length, which is zero when DTEND is absent.
            string head = start[1] == "" ? "" : ";" + start[1];
            string ex = "BEGIN:VEVENT\r\nUID:" + ICal.get(master, "UID") + "\r\nDTSTAMP:" + ICal.format(DateTime.UtcNow) + "\r\nRECURRENCE-ID" + head + ":" + ICal.format(instance, start[2])
                + "\r\nDTSTART" + head + ":" + ICal.format(instance.AddDays(1), start[2]) + "\r\nDTEND" + head + ":" + ICal.format(instance.AddDays(1) + length, start[2])
                + "\r\nSUMMARY:" + ICal.get(master, "SUMMARY") + " (exception)\r\nEND:VEVENT\r\n";
            // The exception is inserted before the last END:VCALENDAR, and the whole object is PUT
            // back to the URL it came from.
            CalDav.send("PUT", url, user, password, ics.Insert(ics.LastIndexOf("END:VCALENDAR"), ex), null, "text/calendar; charset=utf-8");
            return url;
        }
    }
}
