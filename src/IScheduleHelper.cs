/*
 * Contract for a scheduler that creates one-off and recurring recordings, cancels or deletes them,
 * reloads schedule and settings, and reports server status, capture availability and conflicts.
 * The ScheduleRecording overloads grow by appending optional pieces: padding, quality, a recording
 * directory ID, a day mask with keep count and timeslot flag, an only-new-episodes flag, and
 * advanced rules. Each one returns the resulting ScheduledRecording.
 */
using System;
using System.Collections.Generic;

namespace NUtility
{
	public interface IScheduleHelper
	{
		/// <summary>
		/// Overloads taking an EPGEvent work from the guide entry; those taking a name, channel OID
		/// and start and end times describe the slot directly.
		/// </summary>
		ScheduledRecording ScheduleRecording(EPGEvent epgEvent, RecordingQuality quality);
		ScheduledRecording ScheduleRecording(EPGEvent epgEvent, int prePadding, int postPadding, RecordingQuality quality);
    ScheduledRecording ScheduleRecording(EPGEvent epgEvent, int prePadding, int postPadding, RecordingQuality quality, string recordingDirectoryID);
    /// <summary>
    /// Schedules an EPG event against an existing RecurringRecording passed as recurrenceParent.
    /// </summary>
    ScheduledRecording ScheduleRecording(EPGEvent epgEvent, RecurringRecording recurrenceParent);
		ScheduledRecording ScheduleRecording(string name, int channelOID, DateTime startTime, DateTime endTime, int prePadding, int postPadding, RecordingQuality quality);
    ScheduledRecording ScheduleRecording(string name, int channelOID, DateTime startTime, DateTime endTime, int prePadding, int postPadding, RecordingQuality quality, string recordingDirectoryID);
    /// <summary>
    /// DayMask values can be OR-ed together to select several weekdays; keepCount accompanies
    /// dayMask in each overload that takes it.
    /// </summary>
    ScheduledRecording ScheduleRecording(EPGEvent epgEvent, int prePadding, int postPadding, DayMask dayMask, int keepCount, RecordingQuality quality, bool timeslot);
		ScheduledRecording ScheduleRecording(EPGEvent epgEvent, bool onlyNewEpisodes, int prePadding, int postPadding, DayMask dayMask, int keepCount, RecordingQuality quality, bool timeslot);
    ScheduledRecording ScheduleRecording(EPGEvent epgEvent, bool onlyNewEpisodes, int prePadding, int postPadding, DayMask dayMask, int keepCount, RecordingQuality quality, bool timeslot, string recordingDirectoryID);
    ScheduledRecording ScheduleRecording(string name, int channelOID, DateTime startTime, DateTime endTime, int prePadding, int postPadding, DayMask dayMask, int keepCount, RecordingQuality quality);
    ScheduledRecording ScheduleRecording(string name, int channelOID, DateTime startTime, DateTime endTime, int prePadding, int postPadding, DayMask dayMask, int keepCount, RecordingQuality quality, string advancedRules);
    ScheduledRecording ScheduleRecording(string name, int channelOID, DateTime startTime, DateTime endTime, int prePadding, int postPadding, DayMask dayMask, int keepCount, RecordingQuality quality, string advancedRules, string recordingDirectoryID);
		ScheduledRecording ScheduleRecording(string name, int channelOID, bool onlyNewEpisodes, DateTime startTime, DateTime endTime, int prePadding, int postPadding, DayMask dayMask, int keepCount, RecordingQuality quality, string advancedRules);
    ScheduledRecording ScheduleRecording(string name, int channelOID, bool onlyNewEpisodes, DateTime startTime, DateTime endTime, int prePadding, int postPadding, DayMask dayMask, int keepCount, RecordingQuality quality, string advancedRules, string recordingDirectoryID);

		void DeleteRecording(ScheduledRecording scheduledRecording);
		void CancelRecording(ScheduledRecording scheduledRecording);
		void CancelRecurring(RecurringRecording recurringRecording);

		void ReloadSchedule();
		void ReloadSettings();
		string GetServerStatus();
		string GetMultiAvailable(int captureSourceOID);

		/// <summary>
		/// Returns string-keyed lists of scheduled recordings for a channel and time window.
		/// </summary>
		Dictionary<string, List<ScheduledRecording>> GetConflicts(int channelOID, DateTime startTime, DateTime endTime);

		string GetExtraInfo(string key, string extra);
    }
}
