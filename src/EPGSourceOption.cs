namespace NUtility
{
    /**
	* Class defines the data structure for an EPG source option.
	*/
    public class EPGSourceOption
    {
        public string Name;

        public string Mapping;

        public EPGSourceOption(string name, string mapping)
        {
            this.Name = name;
            this.Mapping = mapping;
        }
    }
}
