/*
 * Reads calendars and events from a CalDAV server, and parses and writes the iCalendar text they
 * hold. CalDav.send makes every HTTP request. calendars and events send PROPFIND and REPORT bodies
 * with Depth 1 and pick their answers out of the multistatus XML, using the d and c prefixes from
 * ns. ICal splits a calendar object into VEVENTs, each a list of {name, parameters, value}
 * triples, and offers lookups, unescaping and date parsing over them. It also writes new VEVENTs,
 * which vcalendar wraps for a PUT.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace DORLEMEXSupport
{
    // CalDAV (RFC 4791) over HTTP with Basic authentication.
    internal static class CalDav
    {
        // Sends one HTTP request (Basic authentication unless user is null) and returns the response body.
        internal static string send(string method, string url, string user, string password, string body = null, string depth = null, string contentType = "application/xml; charset=utf-8")
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = method;
            // The header is set up front, so the first request already carries the credentials
            // instead of waiting for a 401 challenge.
            if (user != null)
                req.Headers["Authorization"] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password));
            if (depth != null)
                req.Headers["Depth"] = depth;
            // ContentType has to be set before the request stream is opened, and the body is fully
            // written before GetResponse sends the request.
            if (body != null)
            {
                req.ContentType = contentType;
                byte[] b = Encoding.UTF8.GetBytes(body);
                using (Stream s = req.GetRequestStream())
                    s.Write(b, 0, b.Length);
            }
            // GetResponse throws a WebException for an error status, so callers see a 401 or 404
            // as an exception whose message carries the status.
            using (WebResponse resp = req.GetResponse())
            using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                return sr.ReadToEnd();
        }

        /// <summary>
        /// Each call builds a new manager on the document's name table, binding d to DAV: and c to
        /// the CalDAV namespace for the XPath queries.
        /// </summary>
        static XmlNamespaceManager ns(XmlDocument doc)
        {
            XmlNamespaceManager m = new XmlNamespaceManager(doc.NameTable);
            m.AddNamespace("d", "DAV:");
            m.AddNamespace("c", "urn:ietf:params:xml:ns:caldav");
            return m;
        }

        // The calendars (name, URL) in the user's calendar home.
        internal static List<string[]> calendars(string baseURL, string user, string password)
        {
            Uri home = new Uri(new Uri(baseURL), Uri.EscapeDataString(user) + "/");
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(send("PROPFIND", home.AbsoluteUri, user, password, "<d:propfind xmlns:d=\"DAV:\"><d:prop><d:displayname/><d:resourcetype/></d:prop></d:propfind>", "1"));
            List<string[]> list = new List<string[]>();
            // Only responses whose resourcetype contains c:calendar count, which leaves out the
            // home collection itself and any other collection. A missing or empty displayname
            // makes the URL serve as the name.
            foreach (XmlElement r in doc.SelectNodes("//d:response[.//d:resourcetype/c:calendar]", ns(doc)))
            {
                string url = new Uri(home, r.SelectSingleNode("d:href", ns(doc)).InnerText).AbsoluteUri;
                string name = r.SelectSingleNode(".//d:displayname", ns(doc))?.InnerText;
                list.Add(new[] { string.IsNullOrEmpty(name) ? url : name, url });
            }
            return list;
        }

        // The events (URL, iCalendar text) of the calendar at calendarURL.
        internal static List<string[]> events(string calendarURL, string user, string password)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(send("REPORT", calendarURL, user, password, "<c:calendar-query xmlns:d=\"DAV:\" xmlns:c=\"urn:ietf:params:xml:ns:caldav\"><d:prop><d:getetag/><c:calendar-data/></d:prop><c:filter><c:comp-filter name=\"VCALENDAR\"><c:comp-filter name=\"VEVENT\"/></c:comp-filter></c:filter></c:calendar-query>", "1"));
            List<string[]> list = new List<string[]>();
            // Responses without calendar-data are skipped. Each href, usually a server path, is
            // resolved against calendarURL into a full URL.
            foreach (XmlElement r in doc.SelectNodes("//d:response[.//c:calendar-data]", ns(doc)))
                list.Add(new[] { new Uri(new Uri(calendarURL), r.SelectSingleNode("d:href", ns(doc)).InnerText).AbsoluteUri, r.SelectSingleNode(".//c:calendar-data", ns(doc)).InnerText });
            return list;
        }
    }

    // iCalendar (RFC 5545): the VEVENTs of a calendar object and their writing.
    internal static class ICal
    {
        // Each VEVENT as a list of properties {name, parameters, value}; nested components are skipped.
        internal static List<List<string[]>> vevents(string ics)
        {
            List<List<string[]>> list = new List<List<string[]>>();
            List<string[]> cur = null;
            // Depth of components opened inside the current VEVENT. Properties are kept only at
            // depth 0, so the TRIGGER or DESCRIPTION of a VALARM never lands in the event.
            int nested = 0;
            // Unfolds first: a line break followed by a space or tab joins the two lines, so
            // SUMMARY:Long, a CRLF, then " text" becomes SUMMARY:Longtext. It then splits on \n
            // and drops each line's trailing \r.
            foreach (string raw in Regex.Replace(ics, "\r?\n[ \t]", "").Split('\n'))
            {
                string l = raw.TrimEnd('\r');
                // BEGIN:VEVENT and END:VEVENT are tested before the generic BEGIN:/END: branches,
                // so they always open and close an event rather than counting as nesting.
                if (l == "BEGIN:VEVENT")
                    cur = new List<string[]>();
                else if (l == "END:VEVENT")
                {
                    list.Add(cur);
                    cur = null;
                }
                else if (cur != null && l.StartsWith("BEGIN:"))
                    nested++;
                else if (cur != null && l.StartsWith("END:"))
                    nested--;
                else if (cur != null && nested == 0 && l.IndexOf(':') > 0)
                {
                    // Splits at the first colon, then the head at its first semicolon.
                    // DTSTART;VALUE=DATE followed by a colon and a date gives {DTSTART,
                    // VALUE=DATE, the date}, and UID:ev-1 gives {UID, "", ev-1}.
                    string head = l.Substring(0, l.IndexOf(':'));
                    int semi = head.IndexOf(';');
                    cur.Add(new[] { semi < 0 ? head : head.Substring(0, semi), semi < 0 ? "" : head.Substring(semi + 1), l.Substring(head.Length + 1) });
                }
            }
            return list;
        }

        /// <summary>
        /// The master is the first VEVENT without RECURRENCE-ID. When every VEVENT has one, the
        /// first is taken, and an empty list throws.
        /// </summary>
        internal static List<string[]> master(List<List<string[]>> events) => events.Find(e => get(e, "RECURRENCE-ID") == null) ?? events[0];

        /// <summary>
        /// prop returns the first property with that name, or null. get returns that property's
        /// value, or null when it is absent.
        /// </summary>
        internal static string[] prop(List<string[]> ev, string name) => ev.Find(p => p[0] == name);

        internal static string get(List<string[]> ev, string name) => prop(ev, name)?[2];

        /// <summary>
        /// Undoes text escaping: a backslash before a backslash, semicolon or comma is dropped, and
        /// backslash-n or backslash-N becomes a line break. Null becomes "".
        /// </summary>
        internal static string text(string v) => v == null ? "" : Regex.Replace(v, @"\\([\\;,nN])", m => m.Groups[1].Value == "n" || m.Groups[1].Value == "N" ? "\n" : m.Groups[1].Value);

        /// <summary>
        /// The reverse of text, for writing. Carriage returns are dropped first, so a CRLF becomes
        /// one escaped line break.
        /// </summary>
        static string escape(string v) => (v ?? "").Replace("\\", "\\\\").Replace(";", "\\;").Replace(",", "\\,").Replace("\r", "").Replace("\n", "\\n");

        internal static DateTime date(string v)
        {
            // Null or empty gives DateTime.MinValue, and an 8-character value is read as a DATE.
            // Anything else is a DATE-TIME: with a trailing Z its Kind is Utc, and a floating or
            // TZID time comes back with Kind Unspecified and no zone applied.
            if (string.IsNullOrEmpty(v))
                return DateTime.MinValue;
            if (v.Length == 8)
                return DateTime.ParseExact(v, "yyyyMMdd", CultureInfo.InvariantCulture);
            DateTime d = DateTime.ParseExact(v.TrimEnd('Z'), "yyyyMMdd'T'HHmmss", CultureInfo.InvariantCulture);
            return v.EndsWith("Z") ? DateTime.SpecifyKind(d, DateTimeKind.Utc) : d;
        }

        // Writes d in the form of the value like (date, UTC or floating/TZID local time).
        internal static string format(DateTime d, string like = "Z") => like.Length == 8 ? d.ToString("yyyyMMdd") : like.EndsWith("Z") ? d.ToUniversalTime().ToString("yyyyMMdd'T'HHmmss'Z'") : d.ToString("yyyyMMdd'T'HHmmss");

        internal static string vevent(string uid, string subject, DateTime start, DateTime end, bool allDay, string location, string extra = "")
        {
            // One UTC stamp serves DTSTAMP, CREATED and LAST-MODIFIED. All-day events use
            // VALUE=DATE, and timed ones are always written in UTC.
            string now = format(DateTime.UtcNow);
            string dates = allDay ? "DTSTART;VALUE=DATE:" + format(start, "yyyyMMdd") + "\r\nDTEND;VALUE=DATE:" + format(end, "yyyyMMdd") : "DTSTART:" + format(start) + "\r\nDTEND:" + format(end);
            // extra is inserted as is just before END:VEVENT, so it must be whole property lines,
            // each ending in CRLF.
            return "BEGIN:VEVENT\r\nUID:" + uid + "\r\nDTSTAMP:" + now + "\r\nCREATED:" + now + "\r\nLAST-MODIFIED:" + now + "\r\n" + dates + "\r\nSUMMARY:" + escape(subject)
                + (string.IsNullOrEmpty(location) ? "" : "\r\nLOCATION:" + escape(location)) + "\r\nCLASS:PUBLIC\r\nSTATUS:CONFIRMED\r\n" + extra + "END:VEVENT\r\n";
        }

        internal static string vcalendar(string vevents) => "BEGIN:VCALENDAR\r\nVERSION:2.0\r\nPRODID:-//GoogleSync//EN\r\n" + vevents + "END:VCALENDAR\r\n";
    }
}
