/*
 * Describes one named scanner setting: its type, whether it is required, and an untyped argument
 * value.
 */
namespace NUtility
{
    public class ScannerParameter
    {
        public string name;

        public object args;

        public bool required;

        public ScannerParameterType type;


        public ScannerParameter(string name, ScannerParameterType type, object args, bool required)
        {
            this.name = name;
            this.type = type;
            this.args = args;
            this.required = required;
        }

        /// <summary>
        /// Overload for a bool argument, which is boxed into args.
        /// </summary>
        public ScannerParameter(string name, ScannerParameterType type, bool args, bool required)
        {
            this.name = name;
            this.type = type;
            this.args = args;
            this.required = required;
        }
    }
}
