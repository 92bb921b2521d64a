// Stand-in for the client library's "path#spec" parsing, as in "a.txt#cs:5", "a.txt#br:/main"
// or "a.txt#lb:BL1".
namespace Codice.Client.Common
{
    public class PathUserRevSpec
    {
        public string path;
        // "-1" when the spec names no changeset.
        public string csNumber = "-1";
        public string brName;
        public string lbName;

        // Null when the text has no '#' or its spec is none of cs:, br: and lb:.
        public static PathUserRevSpec Parse(string text)
        {
            int hash = text.IndexOf('#');
            if (hash < 0)
                return null;

            PathUserRevSpec result = new PathUserRevSpec() { path = text.Substring(0, hash) };
            string spec = text.Substring(hash + 1);
            if (spec.StartsWith("cs:"))
                result.csNumber = spec.Substring(3);
            else if (spec.StartsWith("br:"))
                result.brName = spec.Substring(3);
            else if (spec.StartsWith("lb:"))
                result.lbName = spec.Substring(3);
            else
                return null;
            return result;
        }
    }
}
