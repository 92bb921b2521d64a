using System.Collections.Generic;
using System.IO;
using System.Text;

namespace PlasticFs.Writable.Virtual
{
    /// <summary>
    /// A download request is text: one workspace path per line in repository form ("/src/a.cs"),
    /// a directory standing for every file under it. Blank lines are skipped.
    /// </summary>
    internal static class DeserializeDownloadFilesRequest
    {
        internal static List<string> Deserialize(Stream stream)
        {
            List<string> result = new List<string>();

            StreamReader reader = new StreamReader(stream, Encoding.UTF8);

            string line;
            while ((line = reader.ReadLine()) != null)
            {
                line = line.Trim();

                if (line.Length == 0)
                    continue;

                result.Add(line);
            }

            return result;
        }
    }
}
