/*
 * Contract for a metadata plugin: it reports a name, returns metadata strings for a file,
 * optionally with its EPG event, fills an entity, downloads artwork, and searches for and
 * downloads results.
 */
using System;
using System.Data.Common;
using System.Collections.Generic;

namespace NUtility
{
    public interface IMetadataPlugin
    {
        String GetName();
        String GetMetadataForFile(String filename);
        String GetMetadataForFile(String filename, EPGEvent epgEvent);
        bool LookupMetadata(MetadataEntity entity);

        bool DownloadArtwork(String sourceURL, String filename);

        List<MetadataSearchResult> Search(ScheduledRecording recording);
        List<MetadataSearchResult> Search(String fileOrFolder);
        void Download(MetadataSearchResult result);
    }
}
