/*
 * Per-handle control for EPG-based timeshift and rolling a handle to a new filename.
 */
using System;

namespace NUtility
{
    public interface IRecorderRollOver
    {
        void EnableEPGBasedTimeshift(int handle);

        bool RollTo(int handle, String filename);
    }
}
