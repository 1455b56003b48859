/*
 * A form offers EPG source options and holds a callback it can ask to reload source channels.
 */
using System.Collections.Generic;

namespace NUtility
{
    public interface IEPGSourceForm
    {
        List<EPGSourceOption> GetSourceOptions();
        void SetEPGSourceCallback(IEPGSourceCallback callback);
    }

    public interface IEPGSourceCallback
    {
        void ReloadEPGSourceChannels();
    }
}
