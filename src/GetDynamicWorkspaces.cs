/*
 * Reads the workspace list stored in the given file and keeps only dynamic workspaces, in their
 * stored order. The other two methods pass a workspace id straight to the same store to read or
 * delete its initial tree spec.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.WorkspaceServer;

namespace PlasticFs
{
    public static class GetDynamicWorkspaces
    {
        public static List<WorkspaceInfo> GetFromFile(string filePath)
        {
            List<WorkspaceInfo> workspaces =
                AvailableWorkspacesDataStore.GetWorkspaces(filePath);

            // The capacity is the total count, an upper bound because non-dynamic entries are
            // dropped.
            List<WorkspaceInfo> result = new List<WorkspaceInfo>(workspaces.Count);

            foreach (WorkspaceInfo ws in workspaces)
            {
                if (!ws.IsDynamic)
                    continue;

                result.Add(ws);
            }
            return result;
        }

        public static string GetInitialTreeSpec(string filePath, Guid wkId)
        {
            return AvailableWorkspacesDataStore.GetInitialTreeSpec(filePath, wkId);
        }

        public static void RemoveInitialTreeSpec(string filePath, Guid wkId)
        {
            AvailableWorkspacesDataStore.RemoveInitialTreeSpec(filePath, wkId);
        }
    }
}
