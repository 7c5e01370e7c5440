/*
 * Plain holder pairing a name, empty by default, with string values.
 */
namespace dalreNor.Controls
{
    public class fenlerenViewTreeSettings_Section
    {
        public string[] value;
        public string name = string.Empty;
    } 
}
