/*
 * Runs the test form against local servers. A Servers fixture, shared by all tests of Form1Tests,
 * starts a CalDAV server, a data-exchange server and a sign-in server as child processes on free
 * loopback ports. It waits until each accepts connections and writes settings.xml into the program
 * folder to point at them. Tests create calendars through the CalDAV server's storage folder and
 * events through plain PUTs, then click a button on a freshly built Form1. They check the form's
 * text boxes or the files on disk. Dispose kills the servers and deletes the temporary folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using DORLEMEXSupport.Support;
using GSyncTest;
using Xunit;

// Radicale (CalDAV), the data-exchange and the sign-in stand-ins on their own 127.0.0.1 ports,
// with the program's settings file pointed at them.
public sealed class Servers : IDisposable
{
    public readonly string Dir = Path.Combine(Path.GetTempPath(), "gsync-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Each port comes from binding to port 0 and releasing it right away, so that the server
    /// started later can bind it.
    /// </summary>
    public readonly int CalPort = FreePort(), ExPort = FreePort(), LoginPort = FreePort();
    public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory, Settings = Path.Combine(Bin, "settings.xml");
    public string ExchangeFile => Path.Combine(Dir, "exchange.json");
    readonly List<Process> procs = new List<Process>();

    public Servers()
    {
        Directory.CreateDirectory(Dir);
        // Plain-text user file, which the config below reads as htpasswd with plain encryption.
        // The rights section restricts each user to its own collections.
        File.WriteAllText(Path.Combine(Dir, "users"), "testuser:YOUR_PASSWORD\n");
        File.WriteAllText(Path.Combine(Dir, "radicale.conf"), "[server]\nhosts = 127.0.0.1:" + CalPort + "\n[auth]\ntype = htpasswd\nhtpasswd_filename = " + Dir
            + "/users\nhtpasswd_encryption = plain\n[rights]\ntype = owner_only\n[storage]\nfilesystem_folder = " + Dir + "/collections\n");
        // Starts with one exchange login and no users; the sync test rewrites this file.
        File.WriteAllText(ExchangeFile, "{\"logins\": {\"webuser\": \"YOUR_PASSWORD\"}, \"users\": {}}");
        File.WriteAllText(Settings, "<settings><calendarURL>http://127.0.0.1:" + CalPort + "/</calendarURL><calendarUserID>testuser</calendarUserID><calendarPassword>YOUR_PASSWORD</calendarPassword>"
            + "<webURL>127.0.0.1/dataexchange</webURL><webPort>" + ExPort + "</webPort><webSSL>false</webSSL><webUserID>webuser</webUserID><webPassword>YOUR_PASSWORD</webPassword><userID>1001</userID></settings>");
        Start("radicale", "--config " + Dir + "/radicale.conf", CalPort);
        Start("python3", "stubs/dataexchange.py " + ExPort + " " + ExchangeFile, ExPort);
        // Each line holds a user, a password and a third word. The Authenticate test expects the
        // third word of user other, Team, in the page it shows.
        File.WriteAllText(Path.Combine(Dir, "login-users.txt"), "testuser YOUR_PASSWORD Work\nother other+pass Team\n");
        Start("python3", "stubs/googlelogin.py " + LoginPort + " " + Dir + "/login-users.txt", LoginPort);
    }

    // A CONNECT proxy on 127.0.0.1 that tunnels every request to the sign-in stand-in, so the
    // form's requests to www.google.com:443 reach it; returns its port.
    public int StartProxy()
    {
        TcpListener l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        // Accepts forever on a background thread, so the loop ends with the test process. Each
        // connection gets its own tunnel thread.
        new Thread(() => {
            while (true)
            {
                TcpClient client = l.AcceptTcpClient();
                new Thread(() => Tunnel(client)) { IsBackground = true }.Start();
            }
        }) { IsBackground = true }.Start();
        return ((IPEndPoint)l.LocalEndpoint).Port;
    }

    void Tunnel(TcpClient client)
    {
        NetworkStream from = client.GetStream();
        // The request head is read byte by byte up to the blank line. Its target is never looked
        // at, and every tunnel goes to the sign-in port.
        string head = "";
        while (!head.EndsWith("\r\n\r\n")) head += (char)from.ReadByte();
        NetworkStream to = new TcpClient("127.0.0.1", LoginPort).GetStream();
        byte[] ok = System.Text.Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n");
        from.Write(ok, 0, ok.Length);
        // Copies each direction on its own thread. An IOException when either side closes ends
        // that copy quietly.
        new Thread(() => { try { to.CopyTo(from); } catch (IOException) { } }) { IsBackground = true }.Start();
        try { from.CopyTo(to); } catch (IOException) { }
    }

    static int FreePort()
    {
        TcpListener l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    void Start(string file, string args, int port)
    {
        procs.Add(Process.Start(new ProcessStartInfo(file, args) { WorkingDirectory = Bin, UseShellExecute = false }));
        // Tries to connect every 100 ms, up to 300 times (about 30 s), then gives up with a
        // TimeoutException naming the command.
        for (int i = 0; i < 300; i++, Thread.Sleep(100))
            try { new TcpClient("127.0.0.1", port).Close(); return; } catch (SocketException) { }
        throw new TimeoutException(file + " " + args);
    }

    // A new calendar of testuser (Radicale's storage folder); returns its URL.
    public string NewCalendar(string name)
    {
        Directory.CreateDirectory(CalendarDir(name));
        // The props file marks the folder as a calendar with that display name, so the server
        // lists it without a request to create it.
        File.WriteAllText(Path.Combine(CalendarDir(name), ".Radicale.props"), "{\"tag\": \"VCALENDAR\", \"D:displayname\": \"" + name + "\"}");
        return "http://127.0.0.1:" + CalPort + "/testuser/" + name + "/";
    }

    public string CalendarDir(string name) => Path.Combine(Dir, "collections", "collection-root", "testuser", name);

    public string Put(string calendar, string uid, string summary, string extra = "")
    {
        WebClient wc = new WebClient { Credentials = new NetworkCredential("testuser", "YOUR_PASSWORD") };
        wc.Headers["Content-Type"] = "text/calendar";
        // A one-hour timed event in UTC. extra is inserted just before END:VEVENT and must be
        // lines ending in CRLF.
        wc.UploadString(calendar + uid + ".ics", "PUT", "BEGIN:VCALENDAR\r\nVERSION:2.0\r\nPRODID:-//test//EN\r\nBEGIN:VEVENT\r\nUID:" + uid + "\r\nDTSTAMP:20270101T000000Z\r\n"
            + "DTSTART:20270105T090000Z\r\nDTEND:20270105T100000Z\r\nSUMMARY:" + summary + "\r\n" + extra + "END:VEVENT\r\nEND:VCALENDAR\r\n");
        return calendar + uid + ".ics";
    }

    public void Dispose()
    {
        // InvalidOperationException covers a process that has already exited. settings.xml in the
        // program folder is left in place.
        foreach (Process p in procs)
            try { p.Kill(); p.WaitForExit(); } catch (InvalidOperationException) { }
        Directory.Delete(Dir, true);
    }
}

public class Form1Tests : IClassFixture<Servers>, IDisposable
{
    readonly Servers s;
    /// <summary>
    /// xUnit builds a new instance per test, so every test gets a fresh shown form while the
    /// servers stay up across tests.
    /// </summary>
    readonly Form1 form = new Form1();

    public Form1Tests(Servers servers)
    {
        s = servers;
        form.Show();
        form.txtUserID.Text = "testuser";
        form.txtPassword.Text = "YOUR_PASSWORD";
    }

    public void Dispose() => form.Dispose();

    // Clicks the button on its tab, closing the message boxes ("done") it shows.
    void Click(Button b, TabPage tab = null)
    {
        // The tab is selected first, because PerformClick only clicks a button that can be
        // selected.
        form.TabControl1.SelectedTab = tab ?? form.TabPage1;
        System.Windows.Forms.Timer t = new System.Windows.Forms.Timer { Interval = 100 };
        // Every 100 ms, closes all other open forms while the click's own dialogs pump messages.
        // The list is copied first because closing a form changes OpenForms.
        t.Tick += (o, e) => { foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f != form).ToList()) f.Close(); };
        t.Start();
        b.PerformClick();
        t.Dispose();
    }

    [Fact]
    public void GetCalendarsListsNameAndUrl()
    {
        string url = s.NewCalendar("cals");
        Click(form.cmdGetCalendars);
        Assert.Contains("cals\t" + url, form.txtWatch.Text);
    }

    [Fact]
    public void GetEventsListsEventsOfTheCalendarUrl()
    {
        string url = s.NewCalendar("events"), item = s.Put(url, "ev-1", "Standup");
        form.txtCalendarURL.Text = url;
        Click(form.cmdGetEvents);
        // Expected line: UID, summary, start, end and item URL, separated by tabs.
        Assert.Matches("ev-1\tStandup\t.*2027.*\t" + item, form.txtWatch.Text);
    }

    [Fact]
    public void GetDetailsFillsEveryField()
    {
        string item = s.Put(s.NewCalendar("details"), "det-1", "Review", "LOCATION:Room 1\r\nCLASS:PRIVATE\r\nSTATUS:TENTATIVE\r\nRRULE:FREQ=DAILY;COUNT=3\r\nCREATED:20261201T080000Z\r\n");
        form.txtDataStoreItem.Text = item;
        Click(form.cmdDetails, form.TabPage3);
        foreach (string line in new[] { "AllDay: False", "Location: Room 1", "Subject: Review", "UID: det-1", "Visibility: PRIVATE", "Status: TENTATIVE", "Recurrence: FREQ=DAILY;COUNT=3" })
            Assert.Contains(line + "\r\n", form.txtDetailInfo.Text);
        Assert.Matches("StartDate: .*2027.*\r\nEndDate: .*2027.*\r\nCreatedDate: .*2026", form.txtDetailInfo.Text);
    }

    [Fact]
    public void CreateEventMakesRecurringExceptionAndSingle()
    {
        form.txtCalendarURL.Text = s.NewCalendar("create");
        form.cboCreate.SelectedItem = "Recurring Event";
        Click(form.cmdCreateEvent);
        // Exactly one item exists after the recurring create. The exception is then addressed by
        // URL, so its slash takes the item-URL path and it lands in that same file. The single
        // event makes a second file.
        string recurring = Directory.GetFiles(s.CalendarDir("create"), "*.ics").Single();
        Assert.Contains("RRULE:FREQ=WEEKLY", File.ReadAllText(recurring));
        form.txtOriginalID.Text = form.txtCalendarURL.Text + Path.GetFileName(recurring);
        form.cboCreate.SelectedItem = "Exception";
        Click(form.cmdCreateEvent);
        Assert.Contains("RECURRENCE-ID", File.ReadAllText(recurring));
        form.cboCreate.SelectedItem = "Single Event";
        Click(form.cmdCreateEvent);
        string single = Directory.GetFiles(s.CalendarDir("create"), "*.ics").Single(f => f != recurring);
        Assert.DoesNotContain("RRULE", File.ReadAllText(single));
    }

    [Fact]
    public void DeleteRemovesTheEvent()
    {
        string item = s.Put(s.NewCalendar("delete"), "del-1", "Old");
        form.txtDelInput.Text = item;
        Click(form.Button1, form.TabPage2);
        Assert.Equal("done", form.txtDelResults.Text);
        Assert.False(File.Exists(Path.Combine(s.CalendarDir("delete"), "del-1.ics")));
    }

    [Fact]
    public void SyncAppliesAddsAndDeletesAndRecordsTheCalendar()
    {
        string url = s.NewCalendar("sync");
        s.Put(url, "keep-1", "Kept");
        s.Put(url, "gone-1", "Gone");
        // The exchange server is told to delete gone-1 and to add new-1 for user 1001. After the
        // sync, keep-1, which the calendar still holds, must show up in the exchange file.
        File.WriteAllText(s.ExchangeFile, "{\"logins\": {\"webuser\": \"YOUR_PASSWORD\"}, \"users\": {\"1001\": {\"sync\": {\"gone-1\": {\"deleted\": true}, \"new-1\": {\"subject\": \"New\","
            + " \"startDate\": \"20270110T090000Z\", \"endDate\": \"20270110T100000Z\", \"allDay\": \"false\", \"location\": \"\"}}}}}");
        Click(form.cmdSync);
        Assert.Contains("Synchronize finished", form.txtWatch.Text);
        Assert.Contains("SUMMARY:New", File.ReadAllText(Path.Combine(s.CalendarDir("sync"), "new-1.ics")));
        Assert.False(File.Exists(Path.Combine(s.CalendarDir("sync"), "gone-1.ics")));
        Assert.Contains("\"keep-1\"", File.ReadAllText(s.ExchangeFile));
    }

    // Form1's Authenticate signs in the form's user over HTTPS with the form's certificate policy and
    // shows that user's calendar feed; www.google.com:443 is reached through a proxy to the stand-in.
    [Fact]
    public void AuthenticateSignsInTheFormsUserAndShowsItsCalendars()
    {
        IWebProxy before = WebRequest.DefaultWebProxy;
        // Sends the form's web requests through the tunnelling proxy. The previous proxy is
        // restored in finally, so later tests connect directly.
        WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", s.StartProxy());
        try
        {
            form.txtUserID.Text = "other";
            form.txtPassword.Text = "other+pass";
            Click(form.cmdAuth);
        }
        finally
        {
            WebRequest.DefaultWebProxy = before;
        }
        Assert.Contains("<title>Team</title>", form.txtWatch.Text);
    }

    [Fact]
    public void SyncWithoutSettingsFileSaysSoAndStops()
    {
        // Moving the file back in finally keeps the shared fixture usable. The log must start with
        // the settings error and contain no Synchronize line, so the sync stops once loading
        // fails.
        File.Move(Servers.Settings, Servers.Settings + ".away");
        try
        {
            Click(form.cmdSync);
        }
        finally
        {
            File.Move(Servers.Settings + ".away", Servers.Settings);
        }
        Assert.StartsWith("Settings could not be loaded", form.txtWatch.Text);
        Assert.DoesNotContain("Synchronize", form.txtWatch.Text);
    }

    [Fact]
    public void FailedLoginIsReported()
    {
        form.txtPassword.Text = "wrong";
        Click(form.cmdGetCalendars);
        Assert.Matches("Get calendars failed: .*401", form.txtWatch.Text);
        // The sign-in server answers wrong credentials with 403, which surfaces as a WebException
        // carrying the response.
        WebException ex = Assert.Throws<WebException>(() => new Utilities().MS_HTTPPost("127.0.0.1", "Email=testuser&Passwd=wrong", "/accounts/ClientLogin", (short)s.LoginPort, true));
        Assert.Equal(HttpStatusCode.Forbidden, ((HttpWebResponse)ex.Response).StatusCode);
    }

    [Fact]
    public void UnknownDataStoreItemIdIsReportedNotThrown()
    {
        string missing = s.NewCalendar("unknown") + "none.ics";
        form.txtDataStoreItem.Text = missing;
        Click(form.cmdDetails, form.TabPage3);
        // A 404 from the item URL comes back as Status, with UID and the other fields empty.
        // Deleting the same missing item still ends with done.
        Assert.Contains("UID: \r\n", form.txtDetailInfo.Text);
        Assert.Matches("Status: .*404", form.txtDetailInfo.Text);
        form.txtDelInput.Text = missing;
        Click(form.Button1, form.TabPage2);
        Assert.Equal("done", form.txtDelResults.Text);
    }
}
