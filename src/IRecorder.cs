/*
 * Contract for a capture device: it loads and saves per-source configuration, supplies a channel
 * scanner, starts, switches and stops streams identified by int handles, and reports descriptions,
 * identifiers and status strings.
 */
using System.Data.Common;
using System.Collections.Generic;

namespace NUtility
{
    public interface IRecorder
    {
        void LoadConfiguration(int captureSourceOID);
        void SaveConfiguration(DbConnection connection, int captureSourceOID);

        IChannelScanner GetDeviceScanner();

        bool IsLiveTVPossibleNow(Channel channel, int ignoreHandle);

        /// <summary>
        /// StartStream gives back an int handle and an out reason string; that handle is the kind
        /// StopStream and IsActiveHandle take.
        /// </summary>
        int StartStream(ChannelMapping channelMapping, string target, out string reason);
        int SwitchStream(Channel channel, ChannelMapping channelMapping, int ignoreHandle, string target);
        bool StopStream(int streamHandle);
        void StopAllStreams();

        bool StreamsAreActive();
        bool IsActiveHandle(int handle);

        string GetStreamMetadata();

        string GetDescription();
        string GetTunerType();
        string GetRecorderIdentifier();
        string GetResourceIdentifier();
        string GetStatus(string identifier);
        string GetMultiAvailable();

        bool IsMultiRecordPossible(ScheduledRecording requiredRecording, List<ScheduledRecording> overlappingRecordings);
    }
}
