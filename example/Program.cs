/*
 * Runs the library's main flow from start to finish. It gets the settings and database instances
 * so the per-user folder and database exist. It saves two channels mapped to one capture source,
 * puts one of them in a group and lists the channels. It then saves a one-off recording built from
 * a guide event and a weekly rule, lists both kinds of recording, and sends one notification
 * through the event bus before flushing the log.
 */
using System;
using System.Collections.Generic;
using NUtility;

// A caller's part: the library sets up the per-user folder, config.xml and the database.
SettingsHelper settings = SettingsHelper.GetInstance();
DatabaseHelper.GetInstance();
Console.WriteLine("Per-user folder: " + settings.GetUserDataDirectory());

// Every mapping, the channel listing and the recording use this one capture source, so
// LoadForCaptureSource finds both channels.
const int captureSource = 1;
Channel news = new Channel { Name = "News 24", Number = 5, Minor = 1 };
news.SetChannelMapping(captureSource, new ChannelMapping(captureSource, 5, "<tuning><type>DVB-T</type><locator><frequency>474000</frequency></locator><service_id>4164</service_id></tuning>", 1));
Channel movies = new Channel { Name = "Movies", Number = 7 };
movies.SetChannelMapping(captureSource, new ChannelMapping(captureSource, 7, "<tuning><type>ATSC</type><locator><physical_channel>22</physical_channel></locator><service_id>3</service_id></tuning>", 1));
// The group membership and the recording read news.OID, so the channels are saved before either.
Channel.SaveAll(new List<Channel> { news, movies });
Channel.AddGroupMembership("Favourites", news);

Console.WriteLine("Channels:");
foreach (Channel channel in Channel.LoadForCaptureSource(captureSource))
{
    Console.WriteLine("  " + channel.FormattedNumber + " " + channel.Name + " [" + channel.GetChannelMapping(captureSource).ReadableSummary() + "] groups: " + string.Join(", ", channel.Groups));
}

// The recording starts at 18:00 UTC tomorrow: today's midnight, plus one day, plus 18 hours.
DateTime start = DateTime.UtcNow.Date.AddDays(1).AddHours(18);
EPGEvent show = new EPGEvent(news.OID, "Evening News", "Headlines", "The day's news.", start, start.AddMinutes(30), "EP0001");
// CachedEventDetails holds the event's ToString text, which EPGEvent.Parse can read back, as the
// tests show.
ScheduledRecording recording = new ScheduledRecording
{
    Name = show.Title,
    ChannelOID = news.OID,
    ChannelName = news.Name,
    CaptureSourceOID = captureSource,
    StartTime = show.StartTime,
    EndTime = show.EndTime,
    Status = RecordingStatus.STATUS_PENDING,
    CachedEventDetails = show.ToString()
};
recording.Save();

// MatchRules is the XML that holds the rule's settings. EPGTitle makes it a guide-title rule, and
// the times are written with the round-trip "o" format.
RecurringRecording rule = new RecurringRecording
{
    Name = show.Title,
    MatchRules = "<Rules><EPGTitle>Evening News</EPGTitle><ChannelOID>" + news.OID + "</ChannelOID><ChannelName>News 24</ChannelName>"
        + "<StartTime>" + show.StartTime.ToString("o") + "</StartTime><EndTime>" + show.EndTime.ToString("o") + "</EndTime>"
        + "<PrePadding>1</PrePadding><PostPadding>2</PostPadding><Quality>0</Quality><Keep>0</Keep></Rules>"
};
// DayMask is a flag set, so the two days are combined with bitwise or.
rule.DayMask = DayMask.MONDAY | DayMask.FRIDAY;
rule.Save();

Console.WriteLine("Scheduled recordings:");
foreach (ScheduledRecording loaded in ScheduledRecording.LoadAll())
{
    Console.WriteLine("  " + loaded.Name + " on " + loaded.ChannelName + " at " + loaded.StartTime.ToString("u") + " (" + loaded.Status + ")");
}
Console.WriteLine("Recurring recordings:");
foreach (RecurringRecording loaded in RecurringRecording.LoadAll())
{
    Console.WriteLine("  " + loaded.Name + ": " + loaded.PeriodDescription);
}

EventBus.GetInstance().AddListener(new PrintingListener());
// The listener added just before receives this call and prints the event name and the recording's
// name.
EventBus.GetInstance().Notify("RecordingScheduled", recording.Name);
Logger.Flush();

/// <summary>
/// A minimal IEventNotification that writes every event it is sent to the console.
/// </summary>
class PrintingListener : IEventNotification
{
    public void Notify(string eventName, object eventArg)
    {
        Console.WriteLine("Notification: " + eventName + " (" + eventArg + ")");
    }
}
