/*
 * Asks whether one recording can run alongside a list of overlapping ones.
 */
using System.Collections.Generic;

namespace NUtility
{
    public interface IMultiRecord
    {
        bool IsMultiRecordPossible(ScheduledRecording requiredRecording, List<ScheduledRecording> overlappingRecordings);
    }
}
