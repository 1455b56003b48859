/*
 * Reports the stream type for a given recorder handle.
 */
namespace NUtility
{
    public interface IRecorderStreamType
    {
        StreamType GetStreamType(int handle);
    }
}
