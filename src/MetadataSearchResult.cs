/*
 * Describes one candidate returned by a metadata plugin search, keeping the plugin, the item name,
 * its argument table and any candidate images, each with a type, URL and size.
 */
using System.Collections;
using System.Collections.Generic;

namespace NUtility
{
	public class MetadataSearchResultImage
	{
		public string type;
		public string url;
		public string size;

		public MetadataSearchResultImage(string type, string url, string size)
		{
			this.type = type;
			this.url = url;
			this.size = size;
		}
	}

    /**
	* Class defines the data structure for a metadata search result node.
	*/
    public class MetadataSearchResult
    {
		public IMetadataPlugin metadataPlugin;
		public string itemName;
		public Hashtable args;
		public List<MetadataSearchResultImage> images = new List<MetadataSearchResultImage>();

		public MetadataSearchResult(IMetadataPlugin metadataPlugin, string itemName, Hashtable args)
		{
			this.metadataPlugin = metadataPlugin;
			this.itemName = itemName;
			this.args = args;
		}

        public override string ToString()
        {
            // Produces text such as "[PluginName] Item"; metadataPlugin must be non-null or this
            // throws.
            return "[" + metadataPlugin.GetName() + "] " + itemName;
        }
    }
}
