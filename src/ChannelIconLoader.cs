/*
 * Declares a loader contract that turns a filename into an untyped object.
 */
using System;
namespace NUtility
{
    public interface ChannelIconLoader
    {
        Object Load(String filename);
    }
}
