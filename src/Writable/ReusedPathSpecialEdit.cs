/*
 * Reattaches a controlled item to a path that is being edited where that item used to be. The
 * changes tree shows such an item either as a deleted sibling with the same name, or as a move
 * from this path to another name in the same folder. TryGetOriginalItem finds that changed node.
 * TryApplyEdit then obtains a checkout, undoes the temporary delete or move, turns any moved
 * file's content into private data and returns checked-out controlled info for the path. Checkout
 * attempts are throttled per path for 10 seconds.
 */
using System;

using Codice.CM.Common.Mount;
using Codice.CM.Common.Tree;
using Codice.CM.Common;
using Codice.Client.Commands.Tree;
using Codice.Client.Commands;
using Codice.Client.Common;

using PlasticFs.Writable.Tree;
using PlasticFs.Writable.Virtual;
using PlasticFs.Writable.WkTree;

using Codice.LogWrapper;

namespace PlasticFs.Writable
{
    internal static class ReusedPathSpecialEdit
    {
        internal static bool TryGetOriginalItem(
            string path,
            string parentPath,
            string name,
            ChangesTreeOperations changesTreeOperations,
            SpecialEditMovedCandidates lastControlledMoved,
            out TreeChangedNode specialEditChgNode)
        {
            specialEditChgNode = null;
            TreeChangedNode parentNode = changesTreeOperations.FindChangedOnPath(CmPath.FromWindows(parentPath));

            if (parentNode == null)
                return false;

            specialEditChgNode = GetChild(parentNode, name, TreeNodeStatus.Deleted);

            // A deleted child with this name wins, but only if it is a file. A deleted directory
            // returns false without trying the move case, and the out value still holds that
            // directory node.
            if (specialEditChgNode != null)
                return !specialEditChgNode.IsDirectory();

            // Otherwise the path must have been the source of the last recorded move. The move
            // target must lie in the same parent, and its name must form a valid source and
            // destination pair with this name.
            if (!lastControlledMoved.TryGetDestinationFromLastSource(path, out string lstSrcFormerDst))
                return false;

            string movedName = GetNameFromWinFspPath.Get(lstSrcFormerDst);

            if (!SpecialEditNames.IsValidSourceAndDestination(name, movedName))
                return false;

            if (!PathHelper.IsSameCleanPath(parentPath, GetParentWinFspPath.Get(lstSrcFormerDst)))
                return false;

            specialEditChgNode = (TreeChangedNode)parentNode.GetChildByName(movedName);

            return specialEditChgNode != null
                && !specialEditChgNode.IsDirectory()
                && specialEditChgNode.MovedDst;
        }

        internal static bool TryApplyEdit(
            Node root,
            Node parentNode,
            TreeChangedNode specialEditChgNode,
            string path,
            string parentPath,
            string name,
            WorkspaceInfo wkInfo,
            ISolveWorkingBranch solveWorkingBranch,
            ILockItem lockItem,
            ISaveControlledContentAsPrivate saveControlledContentAsPrivate,
            ChangesTreeOperations changesTreeOperations,
            SpecialEditMovedCandidates lastControlledMoved,
            int workspaceLockPid,
            IVirtualFileLastEdit wkTree,
            IVirtualFileLastEdit wkChangesTree,
            IShowNotification showNotification,
            out Node.Controlled editControlledInfo)
        {
            // Only the two node shapes that TryGetOriginalItem returns are accepted: deleted nodes
            // and move destinations.
            if (!specialEditChgNode.Deleted && !specialEditChgNode.MovedDst)
                throw new NotSupportedException(specialEditChgNode.Status.ToString()
                    + "is not supported for special edition");

            if (!TryGetExclusiveCheckoutForEdit(
                    root,
                    specialEditChgNode,
                    path,
                    parentPath,
                    wkInfo,
                    solveWorkingBranch,
                    lockItem,
                    changesTreeOperations,
                    lastControlledMoved,
                    showNotification,
                    out long coBrId))
            {
                editControlledInfo = null;
                return false;
            }

            // For a move, the file-tree node under the moved name supplies the current controlled
            // info. For a delete no such node exists, so the info is rebuilt from the changed
            // node's revision and the parent's repository spec.
            Node child = specialEditChgNode.Deleted ?
                null : parentNode.GetChildByName(specialEditChgNode.Name);

            editControlledInfo = child != null ?
                child.ControlledInfo :
                new Node.Controlled(
                    parentNode.ControlledInfo.RepSpec,
                    specialEditChgNode.RevInfo,
                    null,
                    specialEditChgNode.ItemFSProtection,
                    BuildFileLocalInfoFromRevision(
                        specialEditChgNode.RevInfo,
                        DateTime.FromFileTimeUtc(parentNode.GetFileInfo().CreationTime)));

            // The original status or name is restored before the node is flagged as checked out,
            // and the same node object comes back.
            specialEditChgNode = UndoTmpChangeOnChangedTree(specialEditChgNode, name);
            specialEditChgNode.CheckedOut = true;

            // The moved file's controlled content is saved as private content for this path. The
            // node then drops its controlled info, and the item's identity passes to
            // editControlledInfo.
            if (child != null)
            {
                saveControlledContentAsPrivate.Save(child, path);
                child.CleanControlledInfo();
            }

            // Info that is already checked out is kept as it is. Otherwise a checkout is recorded
            // on coBrId, which is the working branch id, or -1 when the changed node was already
            // checked out.
            if (!editControlledInfo.IsCheckedOut)
            {
                editControlledInfo = Node.Controlled.Checkout(
                    editControlledInfo,
                    coBrId,
                    PlasticDriveUser.USER);
            }

            if (!WorkspaceLock.IsLocked(workspaceLockPid))
                SetControlledContentAsChanged(wkTree, wkChangesTree);

            lastControlledMoved.TryDeleteBySource(path);

            return true;
        }

        /// <summary>
        /// Returns true when the changed node is already checked out or the exclusive checkout
        /// succeeds. Every attempt past the throttle stores its time.
        /// </summary>
        static bool TryGetExclusiveCheckoutForEdit(
            Node root,
            TreeChangedNode specialEditChgNode,
            string path,
            string parentPath,
            WorkspaceInfo wkInfo,
            ISolveWorkingBranch solveWorkingBranch,
            ILockItem lockItem,
            ChangesTreeOperations changesTreeOperations,
            SpecialEditMovedCandidates lastControlledMoved,
            IShowNotification showNotification,
            out long coBrId)
        {
            if (specialEditChgNode.CheckedOut)
            {
                coBrId = -1;
                return true;
            }

            // A path tried less than 10 seconds ago fails at once, without any xlink, branch or
            // lock check. Example: a retry after 4 seconds returns false, and one after 12 seconds
            // tries again.
            if (lastControlledMoved.TryGetElapsedTimeSinceLastEditTryBySourcePath(path, out TimeSpan elapsedLastCheck) &&
                elapsedLastCheck.TotalSeconds < 10)
            {
                coBrId = -1;
                return false;
            }

            string cmPath = CmPath.FromWindows(path);

            Codice.CM.Common.Mount.MountPointWithPath mountWithPath = WalkTree.GetMountPointWithPath(
                root, CmPath.FromWindows(parentPath), out var xlinks);

            // Items under an xlink that cannot be modified are refused, and the attempt time is
            // stored so the throttle applies.
            if (!IsUnderModifiableXlink.Check(
                    cmPath,
                    mountWithPath.Id,
                    "handle special edit for",
                    xlinks,
                    changesTreeOperations,
                    showNotification))
            {
                lastControlledMoved.UpdateLastEditTryTrimeBySourcePath(path, DateTime.UtcNow);
                coBrId = -1;
                return false;
            }

            BranchInfo wkBranch = solveWorkingBranch.GetWorkingBranchByMount(
                root, mountWithPath);

            if (wkBranch == null)
            {
                showNotification.ShowError(
                    Localization.Get().GetString(Localization.Name.CantHandleSpecialEditForItemNotificationTitle),
                    Localization.Get().GetString(Localization.Name.CantHandleSpecialEditForItemNoWorkingBranchNotificationMessage, cmPath));

                mLog.ErrorFormat(
                    "Could not handle special edit for '{0}' because there is no checkout branch.",
                    cmPath);
                lastControlledMoved.UpdateLastEditTryTrimeBySourcePath(path, DateTime.UtcNow);
                coBrId = -1;
                return false;
            }            

            bool bIsCheckedOut = TryGetExclusiveCheckout.Try(
                wkInfo,
                mountWithPath,
                specialEditChgNode.RevInfo,
                cmPath,
                wkBranch,
                lockItem,
                showNotification);

            lastControlledMoved.UpdateLastEditTryTrimeBySourcePath(path, DateTime.UtcNow);
            coBrId = wkBranch.Id;
            return bIsCheckedOut;
        }

        /// <summary>
        /// For a delete, setting the status back to Normal is enough. For a move whose counterpart
        /// sits under another parent or has a different name, the node is only renamed back. When
        /// the counterpart is a sibling with exactly the requested name, both are removed and the
        /// original node, reset to normal, is re-added in the counterpart's place.
        /// </summary>
        static TreeChangedNode UndoTmpChangeOnChangedTree(
            TreeChangedNode specialEditChgNode, string name)
        {
            if (specialEditChgNode.Deleted)
            {
                specialEditChgNode.Status = TreeNodeStatus.Normal;
                return specialEditChgNode;
            }

            TreeChangedNode changedNode = specialEditChgNode;
            TreeChangedNode movedTo = (TreeChangedNode)changedNode.GetMoveReference();

            TreeChangedNode movedToParent = movedTo.Parent;
            TreeChangedNode changedNodeParent = changedNode.Parent;

            if ((movedToParent != changedNodeParent) || (movedTo.Name != name))
            {
                changedNode.Name = name;
                return changedNode;
            }

            movedToParent.RemoveChild(movedTo);
            changedNodeParent.RemoveChild(changedNode);

            SetWorkspaceChangedNodeToNormal.Set(changedNode);

            changedNode.Name = movedTo.Name;
            movedToParent.AddChild(changedNode);

            return changedNode;
        }

        static TreeChangedNode GetChild(
            TreeChangedNode chgNode, string name, TreeNodeStatus status)
        {
            // Returns the first child with the given status whose name matches by
            // PathHelper.IsSameName, or null when there is none.
            if (chgNode == null)
                return null;

            if (!chgNode.HasChildren)
                return null;

            foreach (TreeChangedNode child in chgNode.Children)
            {
                if (child.Status != status)
                    continue;

                if (!PathHelper.IsSameName(child.Name, name))
                    continue;

                return child;
            }

            return null;
        }

        /// <summary>
        /// The local timestamp is the later of the parent's creation time and the revision time.
        /// Example: a parent created after the revision gets the parent's time.
        /// </summary>
        static FileLocalInfo BuildFileLocalInfoFromRevision(
            RevisionInfo revInfo, DateTime parentUtcDate)
        {
            return new FileLocalInfo(
                parentUtcDate > revInfo.UtcTimeStamp ?
                    parentUtcDate : revInfo.UtcTimeStamp,
                revInfo.Size,
                revInfo.Hash);
        }

        static void SetControlledContentAsChanged(
            IVirtualFileLastEdit wkTree, IVirtualFileLastEdit wkChangesTree)
        {
            DateTime updateTime = DateTime.UtcNow;
            wkTree.Update(updateTime);
            wkChangesTree.Update(updateTime);
        }

        static readonly ILog mLog = LogManager.GetLogger("plasticfs");
    }
}
