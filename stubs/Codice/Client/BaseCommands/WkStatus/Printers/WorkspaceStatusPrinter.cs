// Stand-in for the client library's workspace status report as text: a header with what the
// workspace is loaded from, then the changes, one a line with a short code and the path relative
// to the workspace root:
//   /main@game@local (cs:12 - head)
//
//   CO     src/a.cs
//   MV     src/c.cs (from src/b.cs)
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common;
using Codice.Client.Common;

namespace Codice.Client.BaseCommands.WkStatus.Printers
{
    public class WorkspaceStatus
    {
        public RepositorySpec RepSpec { get; set; }
        public long Changeset { get; set; }
    }

    public class WorkspaceStatusResult
    {
        public List<ChangeInfo> Changes { get; set; }
    }

    public class WorkspaceStatusOutput
    {
        public WorkspaceStatusResult StatusResult { get; set; }
        public List<WorkspaceStatus> WorkspaceStatusList { get; set; }

        public string WorkingMode { get; private set; }
        public string SpecPrefix { get; private set; }
        public object WorkingObject { get; private set; }
        public object Repository { get; private set; }
        public RepositorySpec HeadRepSpec { get; private set; }
        public long HeadChangeset { get; private set; } = -1;

        public void SetWorkspaceConfiguration(
            string workingMode, string specPrefix, object workingObject, object repository)
        {
            WorkingMode = workingMode;
            SpecPrefix = specPrefix;
            WorkingObject = workingObject;
            Repository = repository;
        }

        public void SetHeadWorkspaceStatus(RepositorySpec repSpec, long headChangeset)
        {
            HeadRepSpec = repSpec;
            HeadChangeset = headChangeset;
        }
    }

    public class WorkspaceStatusPrinterParams
    {
        public bool HasToForcePrintWkRootRelativePaths { get; set; }
        public bool NewHeader { get; set; }
    }

    public interface IWorkspaceStatusPrinter
    {
        void PrintOutput(WorkspaceStatusOutput output);
    }

    public class WorkspaceStatusPrinter : IWorkspaceStatusPrinter
    {
        public WorkspaceStatusPrinter(
            string wkPath, WorkspaceStatusPrinterParams printerParams, ICmdNotifier notifier)
        {
            mWkPath = wkPath;
            mParams = printerParams;
            mNotifier = notifier;
        }

        void IWorkspaceStatusPrinter.PrintOutput(WorkspaceStatusOutput output)
        {
            foreach (WorkspaceStatus status in output.WorkspaceStatusList)
                mNotifier.NotifyMessage(BuildHeader(output, status));

            List<ChangeInfo> changes = output.StatusResult != null ? output.StatusResult.Changes : null;
            if (changes == null || changes.Count == 0)
                return;

            mNotifier.NotifyMessage(string.Empty);
            foreach (ChangeInfo change in changes)
            {
                string line = GetCode(change.ChangeTypes).PadRight(7) + PrintPath(change.Path);
                if (change.OldPath != null)
                    line += " (from " + PrintPath(change.OldPath) + ")";
                mNotifier.NotifyMessage(line);
            }
        }

        string BuildHeader(WorkspaceStatusOutput output, WorkspaceStatus status)
        {
            string loaded = output.WorkingObject != null ?
                output.SpecPrefix + output.WorkingObject + "@" + (output.Repository ?? status.RepSpec) :
                status.RepSpec.ToString();

            string changeset = "cs:" + status.Changeset;
            if (output.HeadChangeset == status.Changeset)
                changeset += " - head";

            return mParams.NewHeader ?
                loaded + " (" + changeset + ")" :
                output.WorkingMode + " " + loaded + " " + changeset;
        }

        string PrintPath(string path)
        {
            if (!mParams.HasToForcePrintWkRootRelativePaths)
                return path;

            string relative = WorkspacePath.GetWorkspaceRelativePath(mWkPath, path);
            return relative.Replace(Path.DirectorySeparatorChar, '/');
        }

        static string GetCode(ChangeTypes changeTypes)
        {
            List<string> codes = new List<string>();
            if ((changeTypes & ChangeTypes.Added) != 0) codes.Add("AD");
            if ((changeTypes & ChangeTypes.Checkedout) != 0) codes.Add("CO");
            if ((changeTypes & ChangeTypes.Changed) != 0) codes.Add("CH");
            if ((changeTypes & ChangeTypes.Moved) != 0) codes.Add("MV");
            if ((changeTypes & ChangeTypes.Deleted) != 0) codes.Add("DE");
            if ((changeTypes & ChangeTypes.Private) != 0) codes.Add("PR");
            if ((changeTypes & ChangeTypes.Ignored) != 0) codes.Add("IG");
            return string.Join("+", codes);
        }

        readonly string mWkPath;
        readonly WorkspaceStatusPrinterParams mParams;
        readonly ICmdNotifier mNotifier;
    }
}
