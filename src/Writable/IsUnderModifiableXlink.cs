/*
 * Decides whether the item at cmPath may be changed, given the Xlinks above it. For the first
 * Xlink that blocks the operation, it logs the reason and shows a localized error. Items in the
 * root mount pass at once; otherwise each parent Xlink node is checked in list order and the first
 * failure returns false.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Tree;
using Codice.Client.Commands.Tree;
using Codice.Client.Commands.Xlinks;
using Codice.LogWrapper;

using PlasticFs.Writable.Tree;
using static PlasticFs.Writable.Tree.WalkTree;
using PlasticFs.Writable.WkTree;

namespace PlasticFs.Writable
{
    internal static class IsUnderModifiableXlink
    {
        /// <summary>
        /// Blocks when a parent Xlink is read-only or unresolved. It also blocks when the Xlink is
        /// checked out, has a pending Xlinked change that is not a checked-in Xlink, and
        /// XlinkChangedChecker reports that its target differs from the changed one. An empty
        /// parentXlinkNodes list returns true.
        /// </summary>
        internal static bool Check(
            string cmPath,
            MountPointId mountId,
            string operation,
            List<NodeWithPath> parentXlinkNodes,
            ChangesTreeOperations changesTreeOperations,
            IShowNotification showNotification)
        {
            if (mountId.IsRoot)
            {
                return true;
            }

            foreach (NodeWithPath nodeWithPath in parentXlinkNodes)
            {
                Node.Controlled parentControlled = nodeWithPath.Node.ControlledInfo;
                ClientXlink xlink = parentControlled.Xlink;

                if (!xlink.Writable)
                {
                    LogXlinkErrorAndShowNotification(
                        operation, cmPath, nodeWithPath.Path, "under a read-only Xlink", showNotification);
                    return false;
                }

                if (xlink.IsUnresolved)
                {
                    LogXlinkErrorAndShowNotification(
                        operation, cmPath, nodeWithPath.Path, "under an unresolved Xlink", showNotification);
                    return false;
                }

                // A parent Xlink that is not checked out has passed the two checks above and needs
                // no comparison with the changes tree.
                if (!parentControlled.IsCheckedOut)
                {
                    continue;
                }

                TreeChangedNode parentChangedNode = changesTreeOperations.FindChangedOnPath(nodeWithPath.Path);

                if (parentChangedNode == null ||
                    !parentChangedNode.Xlinked ||
                    parentChangedNode.IsCheckedInXlink)
                {
                    continue;
                }

                if (XlinkChangedChecker.IsTargetChanged(xlink, parentChangedNode.Xlink))
                {
                    LogXlinkErrorAndShowNotification(
                        operation, cmPath, nodeWithPath.Path, "under an unresolved Xlink", showNotification);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Writes the failure to the log and passes the same operation, path, cause and Xlink path
        /// to the localized notification; the title takes only the operation.
        /// </summary>
        static void LogXlinkErrorAndShowNotification(
            string operation,
            string cmPath,
            string xlinkPath,
            string cause,
            IShowNotification showNotification)
        {
            mLog.ErrorFormat(
                "Could not {0} '{1}' because it's {2} '{3}'",
                operation,
                cmPath,
                cause,
                xlinkPath);

            string title = Localization.Get().GetString(
                Localization.Name.CantOperateWithItemUnderXlinkNotificationTitle,
                operation);

            string message = Localization.Get().GetString(
                Localization.Name.CantOperateWithItemUnderXlinkNotificationMessage,
                operation,
                cmPath,
                cause,
                xlinkPath);

            showNotification.ShowError(title, message);
        }

        static readonly ILog mLog = LogManager.GetLogger("plasticfs");
    }
}
