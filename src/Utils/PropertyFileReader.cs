/*
 * Reads key=value lines from a file, either once at construction or again on every lookup. It
 * returns null for absent keys or when the file does not exist.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace synchronizer.Utils
{
    public class PropertyFileReader
    {
        private readonly string fileName;
        private readonly bool loadFileEveryTime;
        private IDictionary<string, string> props;

        public PropertyFileReader(string fileName, bool loadFileEveryTime = true)
        {
            this.fileName = fileName;
            this.loadFileEveryTime = loadFileEveryTime;

            if (!loadFileEveryTime)
                props = load();
        }

        public string get(string propertyName)
        {
            if (loadFileEveryTime)
                props = load();

            return props.ContainsKey(propertyName) ? props[propertyName] : null;
        }

        private IDictionary<string, string> load()
        {
            if (!File.Exists(fileName))
                return new Dictionary<string, string>();

            // Splits each line at its first '=': "k=a=b" gives key "k" and value "a=b". A line
            // without '=' gets an empty value, and a repeated key makes ToDictionary throw.
            return File.ReadAllLines(fileName)
                .ToDictionary(row => row.Split('=')[0],
                    row => string.Join("=", row.Split('=').Skip(1).ToArray()));
        }
    }
}
