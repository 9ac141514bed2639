/*
 * Reads a whole stream as UTF-8 text; disposing the reader also closes the passed stream.
 */
using System.IO;
using System.Text;

namespace synchronizer.Helpers
{
    public static class StreamExtensions
    {
        public static string ReadToString(this Stream stream)
        {
            using (var reader = new StreamReader(stream, Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
