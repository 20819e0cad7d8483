namespace Parameter
{
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    public static class SP
    {
        private static string path; //the config file the parameters are kept in
        private static Dictionary<string, string> values = new Dictionary<string, string>();

        public static void Init(string file)
        {
            path = file;
            // A fresh dictionary, so names from an earlier file do not carry over.
            values = new Dictionary<string, string>();
            foreach (string line in File.ReadAllLines(path))
            {
                int i = line.IndexOf('=');
                // Lines without '=' or with an empty name are skipped; a repeated name keeps its
                // last value.
                if (i > 0)
                    values[line.Substring(0, i)] = line.Substring(i + 1);
            }
        } //reads the name=value lines of the config file

        public static string value(string name)
        {
            // An unknown name throws KeyNotFoundException.
            return values[name];
        }

        public static int valueToInt(string name)
        {
            return int.Parse(values[name]);
        }

        public static void UpdateValue(string name, string value)
        {
            values[name] = value;
            // Lines Init skipped are not written back.
            File.WriteAllLines(path, values.Select(v => v.Key + "=" + v.Value));
        } //sets a parameter and writes the whole config file back
    }
}
