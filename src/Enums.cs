namespace NUtility
{
    /// <summary>
    /// Recording qaulity type constants
    /// </summary>
    public enum RecordingQuality
    {
        /// <summary>
        /// Values are explicit so each name keeps its number when cast to or from int; renumbering
        /// or inserting a member changes what stored or exchanged values mean.
        /// </summary>
        QUALITY_DEFAULT = 0,
        QUALITY_GOOD = 1,
        QUALITY_BETTER = 2,
        QUALITY_BEST = 3
    }

    /// <summary>
    /// Scanner channel type constants
    /// </summary>
    public enum StreamType
    {
        STREAM_TYPE_NOT_SUPPORTED = 0,
        STREAM_TYPE_UNKNOWN = 1,
        STREAM_TYPE_MPEG2 = 2,
        STREAM_TYPE_H264 = 3
    }

    /// <summary>
    /// Scanner parameter type constants
    /// </summary>
    public enum ScannerParameterType
    {
        SCAN_PARAM_TEXT = 0,
        SCAN_PARAM_LIST = 1,
        SCAN_PARAM_BOOL = 2
    }

    /// <summary>
    /// Recording status
    /// </summary>
    public enum RecordingStatus
    {
        /// <summary>
        /// Each status is pinned to a fixed number, so new states belong after STATUS_RESOLVED
        /// rather than between existing ones.
        /// </summary>
        STATUS_PENDING = 0,
        STATUS_IN_PROGRESS = 1,
        STATUS_COMPLETED = 2,
        STATUS_COMPLETED_WITH_ERROR = 3,
        STATUS_PLACE_HOLDER = 4,
        STATUS_CONFLICT = 5,
        STATUS_DELETED = 6,
        STATUS_RESOLVED = 7
    }
}
