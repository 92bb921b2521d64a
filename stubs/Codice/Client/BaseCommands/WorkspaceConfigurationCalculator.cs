// Stand-in for the client library's reading of what a workspace is loaded from, taken from its
// selector file (.plastic/plastic.selector): the repository named by `repository "..."` and the
// first `br "..."`, `changeset "..."` or `label "..."` rule. Working modes: BR, CS, LB.
using System.IO;
using System.Text.RegularExpressions;

using Codice.CM.Common;
using Codice.Client.Common;

namespace Codice.Client.BaseCommands
{
    public class WorkspaceConfigurationCalculator
    {
        public void Calculate(WorkspaceInfo wkInfo, bool bUseCache)
        {
            string selectorPath = Path.Combine(
                Path.Combine(wkInfo.ClientPath, ClientConfig.Get().GetWkConfigDir()), "plastic.selector");

            if (!File.Exists(selectorPath))
                return;

            string selector = File.ReadAllText(selectorPath);

            Match repository = Regex.Match(selector, "rep(?:ository)?\\s+\"([^\"]*)\"");
            if (repository.Success)
                mRepository = repository.Groups[1].Value;

            Match rule = Regex.Match(selector, "\\b(br|branch|smartbranch|changeset|label)\\s+\"([^\"]*)\"");
            if (!rule.Success)
                return;

            mWorkingObject = rule.Groups[2].Value;
            switch (rule.Groups[1].Value)
            {
                case "changeset": mWorkingModeCode = WorkingModeCode.CHANGESET; break;
                case "label": mWorkingModeCode = WorkingModeCode.LABEL; break;
                default: mWorkingModeCode = WorkingModeCode.BRANCH; break;
            }
        }

        public string GetWorkingModeCode() { return mWorkingModeCode; }
        public object GetWorkingObject() { return mWorkingObject; }
        public object GetRepository() { return mRepository; }

        string mWorkingModeCode;
        string mWorkingObject;
        string mRepository;
    }

    public static class WorkingModeCode
    {
        public const string BRANCH = "BR";
        public const string CHANGESET = "CS";
        public const string LABEL = "LB";

        public static string GetWorkingModeString(string code)
        {
            switch (code)
            {
                case BRANCH: return "Branch";
                case CHANGESET: return "Changeset";
                case LABEL: return "Label";
                default: return string.Empty;
            }
        }

        public static string GetSpecPrefix(string code)
        {
            switch (code)
            {
                case BRANCH: return "br:";
                case CHANGESET: return "cs:";
                case LABEL: return "lb:";
                default: return string.Empty;
            }
        }
    }
}
