using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;

namespace ObvaRo.BrimeFen
{
    public class IO
    {
        /// <summary>
        /// Returns a sequence of the content from a local or remote file.
        /// </summary>
        /// <param name="path">Path to the local ('file://...' or just local path) or remote ('http://...', etc) file</param>
        /// <returns>a sequence of strings each being a line of the content</returns>
        public static IEnumerable<string> ReadFileOrUrl(string path)
        {
            // A scheme of two or more letters followed by "://" counts as a URL; the two-letter
            // minimum keeps Windows drive paths such as "C:\x" out.
            if (Regex.IsMatch(path, "^[a-zA-Z]{2,}://"))
                return ReadUrl(path);
            return ReadFile(path);
        }

        /// <summary>
        /// Opens, reads and closes a local file.
        /// </summary>
        /// <param name="file">Path to the file</param>
        /// <returns>a sequence of strings each being a line of the file</returns>
        private static IEnumerable<string> ReadFile(string file)
        {
            // Reads the whole file at once, so a missing file throws here, straight from
            // ReadFileOrUrl.
            return File.ReadAllLines(file);
        }

        /// <summary>
        /// Opens, reads and closes a remote file using <code>WebClient</code>.
        /// </summary>
        /// <param name="uri">URI of the remote file</param>
        /// <returns>a sequence of strings each being a line of the file</returns>
        private static IEnumerable<string> ReadUrl(string uri)
        {
            byte[] result = null;
            using (WebClient wc = new WebClient())
                result = wc.DownloadData(uri);

            if (result == null)
                yield break;

            // StreamReader detects a byte-order mark and otherwise reads the bytes as UTF-8.
            using (var ms = new MemoryStream(result))
            using (var reader = new StreamReader(ms))
            {
                while (!reader.EndOfStream)
                    yield return reader.ReadLine();
            }
        }
    }
}
