// Stand-in for the client library's reading of what a workspace is loaded from, taken from its
// selector file (.plastic/plastic.selector, read by SelectorManager): the repository and the
// branch, changeset or label of its first rule. Working modes: BR, CS, LB.
using Codice.CM.Common;
using Codice.CM.Common.Selectors;
using Codice.Client.Common;

namespace Codice.Client.BaseCommands
{
    public class WorkspaceConfigurationCalculator
    {
        public void Calculate(WorkspaceInfo wkInfo, bool bUseCache)
        {
            string selector = WorkspaceSelectorFile.Read(wkInfo);

            if (selector == null)
                return;

            RepositorySelector rule = SelectorManager.ParseSelector(selector).Selectors[0];
            ItemSelector item = rule.items[0];
            mRepository = rule.name;

            if (item.changeset >= 0)
            {
                mWorkingModeCode = WorkingModeCode.CHANGESET;
                mWorkingObject = item.changeset.ToString();
            }
            else if (item.label != null)
            {
                mWorkingModeCode = WorkingModeCode.LABEL;
                mWorkingObject = item.label;
            }
            else
            {
                mWorkingModeCode = WorkingModeCode.BRANCH;
                mWorkingObject = item.branch;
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
