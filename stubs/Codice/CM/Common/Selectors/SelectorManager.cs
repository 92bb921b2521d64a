// Stand-in for the client library's workspace selector: what a workspace loads, as the
// plastic.selector file shows it. The text is one spec a line, one line per repository:
// "br:/main@repo@server" (a branch's head), "cs:5@repo@server" (a changeset) or
// "lb:BL1@repo@server" (a label); "/main@repo" is a branch, a bare "repo" its first branch,
// and a spec without a server is on the default server. Checkouts go to the branch named, or to
// the branch of the changeset named.
using System;
using System.Collections.Generic;
using System.Linq;

using Codice.CM.Common;
using Codice.Client.Common;
using Codice.LocalServer;

namespace Codice.CM.Common.Selectors
{
    public class WorkspaceSelector
    {
        public List<RepositorySelector> Selectors { get; } = new List<RepositorySelector>();

        public override string ToString()
        {
            return string.Join(Environment.NewLine, Selectors.Select(s => s.ToString()));
        }
    }

    public class RepositorySelector
    {
        // "repo@server".
        public string name;
        // Where the repository is mounted in the workspace; null for the root.
        public string mount;
        public ItemSelector[] items;

        public override string ToString()
        {
            ItemSelector item = items[0];
            string spec = item.changeset >= 0 ? "cs:" + item.changeset :
                item.label != null ? "lb:" + item.label : "br:" + item.branch;
            return spec + "@" + name;
        }
    }

    public class ItemSelector
    {
        public string path = "/";
        public string branch;
        public long changeset = -1;
        public string label;
        public CheckoutSelector checkout;
    }

    public class CheckoutSelector
    {
        public string name;
    }

    public static class SelectorManager
    {
        public static WorkspaceSelector ParseSelector(string text)
        {
            WorkspaceSelector result = new WorkspaceSelector();
            foreach (string line in text.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0))
                result.Selectors.Add(ParseSpec(line));

            if (result.Selectors.Count == 0)
                throw new CmException("INVALID_SELECTOR", "The selector is empty.");
            return result;
        }

        static RepositorySelector ParseSpec(string spec)
        {
            int at = spec.IndexOf('@');
            string objectSpec = at < 0 ? null : spec.Substring(0, at);
            string repName = at < 0 ? spec : spec.Substring(at + 1);

            RepositorySpec repSpec = SelectorHandler.Get().GetSelectorRepSpec(repName);
            ServerRepository rep = ServerFolder.GetRepository(repSpec.Name);
            ItemSelector item = new ItemSelector();

            if (objectSpec == null)
                item.branch = rep.Branches.Count > 0 ? rep.Branches[0].Name : null;
            else if (objectSpec.StartsWith("br:"))
                item.branch = objectSpec.Substring(3);
            else if (objectSpec.StartsWith("/"))
                item.branch = objectSpec;
            else if (objectSpec.StartsWith("cs:"))
                item.changeset = long.Parse(objectSpec.Substring(3));
            else if (objectSpec.StartsWith("lb:"))
                item.label = objectSpec.Substring(3);
            else
                throw new CmException("INVALID_SELECTOR", string.Format(
                    "'{0}' is not a spec: use br:, cs: or lb:.", spec), spec);

            long changeset = item.changeset;
            if (item.label != null && !rep.Labels.TryGetValue(item.label, out changeset))
                throw new CmException("LABEL_NOT_FOUND", string.Format(
                    "The label {0} does not exist in repository {1}.", item.label, rep.Name), item.label);

            ServerChangeset cset = rep.FindChangeset(changeset);
            if (item.branch == null && cset == null)
                throw new CmException("CHANGESET_NOT_FOUND", string.Format(
                    "The changeset {0} does not exist in repository {1}.", changeset, rep.Name), changeset);

            item.checkout = new CheckoutSelector() { name = item.branch ?? cset.Branch.Name };

            return new RepositorySelector()
            {
                name = repSpec.Name + "@" + repSpec.Server,
                items = new ItemSelector[] { item },
            };
        }
    }
}
