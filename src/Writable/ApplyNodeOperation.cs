/*
 * Applies file system operations on a workspace tree of Node objects to version control state:
 * checkout, rename with or without overwriting the destination, delete, and creating a file at a
 * path a controlled item used. Most entries first ask WorkspaceLock whether the calling process
 * may act, and show a locked-workspace notification if not. They then resolve the mount point and
 * working branch, record the change through ChangesTreeOperations, and only then update the Node
 * tree. Failures are logged to mLog and shown through IShowNotification, and the bool methods
 * return false to refuse the operation. When the workspace is not locked, successful changes bump
 * the last-edit time of both virtual trees through SetControlledContentAsChanged.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

using Codice.Client.Commands.Tree;
using Codice.Client.Common;
using Codice.LogWrapper;
using Codice.Client.Commands.WkTree;
using Codice.CM.Common;
using Codice.CM.Common.Xlinks;
using Codice.CM.Common.Mount;
using Codice.CM.WorkspaceServer.Tree;

using PlasticFs.Writable.Tree;
using PlasticFs.Writable.WkTree;
using PlasticFs.Writable.Virtual;

namespace PlasticFs.Writable
{
    /// <summary>
    /// Holds no state apart from the shared logger. Every tree, tracker, lock id and service is
    /// passed in on each call, so callers own all of them.
    /// </summary>
    internal static class ApplyNodeOperation
    {
        /// <summary>
        /// Checks out a controlled node. It refuses when the workspace lock forbids this process,
        /// when the path is under an xlink the check rejects, or when the mount has no working
        /// branch. Returns true only after both the change tree and the node record the checkout.
        /// Any exception is logged, shown and turned into false.
        /// </summary>
        internal static bool TryCheckout(
            Node root,
            Node node,
            string cmPath,
            WorkspaceLocalFiles localFiles,
            WorkspaceInfo wkInfo,
            ISolveWorkingBranch solveWorkingBranch,
            ILockItem lockItem,
            ChangesTreeOperations changesTreeOperations,
            int workspaceLockPid,
            int operationProcessId,
            IVirtualFileLastEdit wkTree,
            IVirtualFileLastEdit wkChangesTree,
            IShowNotification showNotification)
        {
            if (!WorkspaceLock.IsOperationAllowed(workspaceLockPid, operationProcessId))
            {
                // The locking operation type is read from the workspace and handed to the
                // notification, together with the workspace name.
                LockingOperationType lockingOperationType = WorkspaceLock.ReadLockingOperationType(root, localFiles);
                showNotification.ShowWorkspaceLockedNotification(wkInfo.Name, lockingOperationType);
                return false;
            }

            try
            {
                // Receives the nodes WalkTree reports along cmPath. It is only passed on to the
                // modifiable-xlink check.
                List<WalkTree.NodeWithPath> _;

                MountPointWithPath mount = WalkTree.GetMountPointWithPath(
                    root, cmPath, out _);

                // Stops before any branch lookup when the path is under an xlink that
                // IsUnderModifiableXlink rejects for a "checkout".
                if (!IsUnderModifiableXlink.Check(
                        cmPath, mount.Id,
                        "checkout",
                        _,
                        changesTreeOperations,
                        showNotification))
                {
                    return false;
                }

                // The branch is resolved for the mount that contains cmPath, not for the workspace
                // root.
                BranchInfo coBranch = solveWorkingBranch.GetWorkingBranchByMount(
                    root, mount);

                // A null branch means the mount has nothing to check out to. The error is logged,
                // a notification names the node, and nothing is changed.
                if (coBranch == null)
                {
                    mLog.ErrorFormat(
                        "Could not checkout '{0}' because there is no checkout branch.",
                        cmPath);

                    showNotification.ShowError(
                        Localization.Get().GetString(Localization.Name.CantCheckoutItemNotificationTitle),
                        Localization.Get().GetString(
                            Localization.Name.CantCheckoutItemNoWorkingBranchNotificationMessage,
                            node.Name));

                    return false;
                }

                // An exclusive lock is requested only when the workspace isn't locked. While
                // IsLocked is true, the checkout is recorded without calling
                // TryGetExclusiveCheckout.
                if (!TryPerfomCheckout(
                        node, cmPath, mount, wkInfo, coBranch, lockItem, changesTreeOperations,
                        !WorkspaceLock.IsLocked(workspaceLockPid), showNotification))
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Could not checkout item '{0}': {1}", cmPath, ex.Message);

                // The stack trace is logged only at debug level; the error line above always
                // carries the message.
                if (mLog.IsDebugEnabled())
                    mLog.DebugFormat("StackTrace:{0}{1}",
                        Environment.NewLine, ex.StackTrace);

                showNotification.ShowError(
                    Localization.Get().GetString(Localization.Name.CantCheckoutItemNotificationTitle),
                    Localization.Get().GetString(
                        Localization.Name.CantCheckoutItemUnexpectedErrorNotificationMessage,
                        node.Name, ex.Message));

                return false;
            }

            // Timestamps are left alone while the workspace lock is held, as in the other entries.
            if (!WorkspaceLock.IsLocked(workspaceLockPid))
                SetControlledContentAsChanged(wkTree, wkChangesTree, null);

            return true;
        }

        /// <summary>
        /// Runs once newFileNode is a child of parent. If ReusedPathSpecialEdit finds an original
        /// controlled item for the path, the new file becomes an edit of that item. Returns true
        /// when nothing applies and when the edit succeeds. Returns false only when the edit fails,
        /// after removing newFileNode again.
        /// </summary>
        internal static bool TryHandleReusedPathOnFileCreation(
            Node root,
            string path,
            string parentPath, string name,
            Node parent,
            Node newFileNode,
            WorkspaceLocalFiles localFiles,
            WorkspaceInfo wkInfo,
            ISolveWorkingBranch solveWorkingBranch,
            ILockItem lockItem,
            ISaveControlledContentAsPrivate saveControlledContentAsPrivate,
            ChangesTreeOperations changesTreeOperations,
            SpecialEditMovedCandidates specialEditCandidates,
            int workspaceLockPid,
            int operationProcessId,
            IVirtualFileLastEdit wkTree,
            IVirtualFileLastEdit wkChangesTree,
            IShowNotification showNotification)
        {
            // Unlike most entries, a forbidden lock returns true here. The notification is shown
            // and the new node is kept without controlled info.
            if (!WorkspaceLock.IsOperationAllowed(workspaceLockPid, operationProcessId))
            {
                LockingOperationType lockingOperationType = WorkspaceLock.ReadLockingOperationType(
                    root, localFiles);

                showNotification.ShowWorkspaceLockedNotification(
                    wkInfo.Name, lockingOperationType);

                return true;
            }

            TreeChangedNode originalItem;

            // No original item means an ordinary new file, so true lets the creation go on
            // unchanged.
            if (!ReusedPathSpecialEdit.TryGetOriginalItem(
                    path, parentPath, name, changesTreeOperations, specialEditCandidates, out originalItem))
                return true;

            Node.Controlled controlled;

            if (!ReusedPathSpecialEdit.TryApplyEdit(
                    root, parent, originalItem,
                    path, parentPath, name,
                    wkInfo, solveWorkingBranch, lockItem,
                    saveControlledContentAsPrivate,
                    changesTreeOperations,
                    specialEditCandidates,
                    workspaceLockPid,
                    wkTree, wkChangesTree, showNotification, out controlled))
            {
                // On failure the node is removed from its parent, undoing the creation.
                parent.DeleteChild(newFileNode);
                return false;
            }

            // The new node takes over repository, revision, protection and local info from the
            // edited item. The xlink slot is always set to null.
            newFileNode.SetControlledInfo(
                controlled.RepSpec, controlled.RevInfo, null,
                controlled.FsProtection, controlled.LocalInfo);

            return true;
        }

        /// <summary>
        /// Renames srcNode onto an existing dstNode. Only a private, non-directory source replacing
        /// a controlled file takes the in-place path, where the source inherits the destination's
        /// controlled identity. Every other combination deletes the destination through TryDelete
        /// and then runs a plain TryRename.
        /// </summary>
        internal static bool TryRenameWithOverride(
            Node root,
            Node srcNode,
            Node dstNode,
            Node srcPparent,
            Node dstParent,
            string srcPath,
            string dstPath,
            string dstName,
            WorkspaceLocalFiles localFiles,
            WorkspaceInfo wkInfo,
            ISolveWorkingBranch solveWorkingBranch,
            ILockItem lockItem,
            IUnlockItem unlockItem,
            ISaveControlledContentAsPrivate saveControlledContentAsPrivate,
            ChangesTreeOperations changesTreeOperations,
            SpecialEditMovedCandidates specialEditCandidates,
            LastCreatedFiles lastCreatedFiles,
            int workspaceLockPid,
            int operationProcessId,
            IVirtualFileLastEdit wkTree,
            IVirtualFileLastEdit wkChangesTree,
            IMarkFilesAsDirty markFilesAsDirty,
            LocalItemIdSequencer localItemIdSequencer,
            IShowNotification showNotification)
        {
            // Example: a controlled source, a private source over a private destination, or any
            // directory on either side takes this branch.
            if (srcNode.IsControlled() ||
                !dstNode.IsControlled() ||
                srcNode.IsDirectory() || dstNode.IsDirectory())
            {
                // If the destination can't be deleted, the rename is refused and the source is not
                // touched.
                if (!TryDelete(
                        root, dstNode, dstPath, localFiles, wkInfo, solveWorkingBranch,
                        unlockItem, saveControlledContentAsPrivate, changesTreeOperations,
                        specialEditCandidates,
                        lastCreatedFiles,
                        workspaceLockPid, operationProcessId,
                        wkTree, wkChangesTree,
                        showNotification))
                {
                    return false;
                }

                // Drops the local content stored under the destination's node id, after the tree
                // delete succeeded.
                localFiles.Delete(dstNode.GetNodeId());

                return TryRename(
                    root, srcNode, srcPparent, dstParent,
                    srcPath, dstPath, localFiles, wkInfo,
                    solveWorkingBranch, lockItem,
                    saveControlledContentAsPrivate,
                    changesTreeOperations,
                    specialEditCandidates,
                    workspaceLockPid, operationProcessId,
                    wkTree, wkChangesTree,
                    markFilesAsDirty, localItemIdSequencer,
                    showNotification);
            }

            // Snapshot taken before any checkout, so IsCheckedOut tells whether the destination
            // was already checked out on entry.
            Node.Controlled original = dstNode.ControlledInfo;

            // A destination that isn't checked out yet is checked out first. If that fails,
            // nothing has been changed and false is returned.
            if (!original.IsCheckedOut && !TryCheckout(
                    root, dstNode, CmPath.FromWindows(dstPath),
                    localFiles, wkInfo, solveWorkingBranch,
                    lockItem, changesTreeOperations,
                    workspaceLockPid, operationProcessId,
                    wkTree, wkChangesTree,
                    showNotification))
            {
                return false;
            }

            // The destination node leaves the tree. Its local content is discarded only when it
            // was already checked out before this call.
            dstParent.DeleteChild(dstNode);

            if (original.IsCheckedOut)
                localFiles.Delete(dstNode.GetNodeId());

            // Re-read so the source inherits the state left by TryCheckout, not the snapshot taken
            // above.
            original = dstNode.ControlledInfo;

            // Unlike the reused-path cases, the xlink value is copied across as well.
            srcNode.SetControlledInfo(
                original.RepSpec, original.RevInfo, original.Xlink,
                original.FsProtection, original.LocalInfo);

            // The source Node instance itself takes the destination's name, so it now stands in
            // the tree as the controlled file.
            MoveNode(srcNode, srcPparent, dstParent, dstName);

            if (!WorkspaceLock.IsLocked(workspaceLockPid))
                SetControlledContentAsChanged(wkTree, wkChangesTree, null);

            return true;
        }

        /// <summary>
        /// Moves node from srcParent to dstParent, under the name taken from dstPath. Controlled
        /// nodes go through TryRenameControlled and private directories move with no checks.
        /// Private files also move, but ReusedPathSpecialEdit may first turn them into an edit of a
        /// controlled item that used the destination path.
        /// </summary>
        internal static bool TryRename(
            Node root,
            Node node,
            Node srcParent, Node dstParent,
            string srcPath, string dstPath,
            WorkspaceLocalFiles localFiles,
            WorkspaceInfo wkInfo,
            ISolveWorkingBranch solveWorkingBranch,
            ILockItem lockItem,
            ISaveControlledContentAsPrivate saveControlledContentAsPrivate,
            ChangesTreeOperations changesTreeOperations,
            SpecialEditMovedCandidates specialEditCandidates,
            int workspaceLockPid,
            int operationProcessId,
            IVirtualFileLastEdit wkTree,
            IVirtualFileLastEdit wkChangesTree,
            IMarkFilesAsDirty markFilesAsDirty,
            LocalItemIdSequencer localItemIdSequencer,
            IShowNotification showNotification)
        {
            // Only controlled renames are refused outright under a forbidden lock; private ones
            // still move below.
            if (node.IsControlled())
            {
                if (!WorkspaceLock.IsOperationAllowed(workspaceLockPid, operationProcessId))
                {
                    LockingOperationType lockingOperationType = WorkspaceLock.ReadLockingOperationType(
                        root, localFiles);

                    showNotification.ShowWorkspaceLockedNotification(
                        wkInfo.Name, lockingOperationType);

                    return false;
                }

                return TryRenameControlled(
                    root, node,
                    srcParent, dstParent,
                    srcPath, dstPath,
                    wkInfo, solveWorkingBranch,
                    lockItem,
                    changesTreeOperations,
                    specialEditCandidates,
                    WorkspaceLock.IsLocked(workspaceLockPid),
                    wkTree, wkChangesTree,
                    markFilesAsDirty, localItemIdSequencer,
                    showNotification);
            }

            string dstName = GetNameFromWinFspPath.Get(dstPath);

            if (node.IsDirectory())
            {
                // A private directory skips both the lock check and reused-path detection.
                MoveNode(node, srcParent, dstParent, dstName);
                return true;
            }

            // For a private file, a forbidden lock still moves the node. It only stays private and
            // skips reused-path detection.
            if (!WorkspaceLock.IsOperationAllowed(workspaceLockPid, operationProcessId))
            {
                LockingOperationType lockingOperationType = WorkspaceLock.ReadLockingOperationType(
                    root, localFiles);

                showNotification.ShowWorkspaceLockedNotification(
                    wkInfo.Name, lockingOperationType);

                MoveNode(node, srcParent, dstParent, dstName);
                return true;
            }

            string dstFsParentPath = GetParentWinFspPath.Get(dstPath);

            TreeChangedNode originalItem;

            // Example: if the destination path matches an original item, the moved file is
            // converted into an edit of it; otherwise this is a plain move.
            if (!ReusedPathSpecialEdit.TryGetOriginalItem(
                    dstPath, dstFsParentPath, dstName, changesTreeOperations, specialEditCandidates, out originalItem))
            {
                MoveNode(node, srcParent, dstParent, dstName);
                return true;
            }

            Node.Controlled controlled;

            // When the edit fails, the node is not moved and false refuses the rename.
            if (!ReusedPathSpecialEdit.TryApplyEdit(
                    root, dstParent, originalItem,
                    dstPath, dstFsParentPath, dstName,
                    wkInfo, solveWorkingBranch, lockItem,
                    saveControlledContentAsPrivate,
                    changesTreeOperations,
                    specialEditCandidates,
                    workspaceLockPid,
                    wkTree, wkChangesTree, showNotification,
                    out controlled))
                return false;

            // Controlled info is set before MoveNode, so the node arrives at its new place already
            // controlled, with a null xlink.
            node.SetControlledInfo(
                controlled.RepSpec, controlled.RevInfo, null,
                controlled.FsProtection, controlled.LocalInfo);

            MoveNode(node, srcParent, dstParent, dstName);
            return true;
        }

        /// <summary>
        /// Decides whether a controlled directory may be deleted. It changes no tree state except
        /// registering an xlink in xlinksPendingToDelete. If any node on the path is already
        /// pending deletion, it returns true at once, skipping the xlink and branch checks.
        /// </summary>
        internal static bool CanDeleteControlledDir(
            Node root,
            Node node,
            string path,
            WorkspaceLocalFiles localFiles,
            string wkName,
            ISolveWorkingBranch solveWorkingBranch,
            ChangesTreeOperations changesTreeOperations,
            XlinksPendingToDelete xlinksPendingToDelete,
            int workspaceLockPid,
            int operationProcessId,
            IShowNotification showNotification)
        {
            if (!WorkspaceLock.IsOperationAllowed(workspaceLockPid, operationProcessId))
            {
                LockingOperationType lockingOperationType = WorkspaceLock.ReadLockingOperationType(
                    root, localFiles);

                showNotification.ShowWorkspaceLockedNotification(
                    wkName, lockingOperationType);

                return false;
            }

            string cmPath = CmPath.FromWindows(path);

            try
            {
                // For an xlink node, the mount is resolved from its parent's path rather than from
                // the xlink path itself.
                bool bIsXlink = node.ControlledInfo.Xlink != null;
                List<WalkTree.NodeWithPath> _;
                MountPointWithPath mount = WalkTree.GetMountPointWithPath(root,
                    bIsXlink ? CmPath.FromWindows(GetParentWinFspPath.Get(path)) : cmPath, out _);

                if (IsUnderXlinkPendingToRemove(_, xlinksPendingToDelete))
                    return true;

                if (!IsUnderModifiableXlink.Check(
                        cmPath,
                        mount.Id,
                        "delete",
                        _,
                        changesTreeOperations,
                        showNotification))
                {
                    return false;
                }

                // -1 marks a mount without a working branch, and the delete is then refused.
                if (solveWorkingBranch.GetWorkingBranchIdByMount(root, mount) == -1)
                {
                    mLog.ErrorFormat(
                        "Could not delete '{0}' because there is no checkout branch.",
                        cmPath);

                    showNotification.ShowError(
                        Localization.Get().GetString(Localization.Name.CantDeleteItemNotificationTitle),
                        Localization.Get().GetString(
                            Localization.Name.CantDeleteItemNoWorkingBranchNotificationMessage,
                            cmPath));

                    return false;
                }

                // Registration happens only after every check passes. DeleteControlled unregisters
                // the node when the xlink is actually deleted.
                if (bIsXlink && xlinksPendingToDelete != null)
                    xlinksPendingToDelete.Register(node);

                return true;
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Could not delete item '{0}': {1}", cmPath, ex.Message);

                if (mLog.IsDebugEnabled())
                    mLog.DebugFormat("StackTrace:{0}{1}",
                        Environment.NewLine, ex.StackTrace);

                showNotification.ShowError(
                    Localization.Get().GetString(Localization.Name.CantDeleteItemNotificationTitle),
                    Localization.Get().GetString(
                        Localization.Name.CantDeleteItemUnexpectedErrorNotificationMessage,
                        cmPath, ex.Message));

                return false;
            }
        }

        /// <summary>
        /// Makes the same lock, xlink and branch checks as the directory variant. It then gives
        /// TryHandleSpecialMove a chance to turn the delete into a move to a recently created file.
        /// The result is false when such a move is found while the workspace is locked, and true
        /// otherwise.
        /// </summary>
        internal static bool CanDeleteControlledFile(
            Node root,
            Node node,
            string path,
            WorkspaceLocalFiles localFiles,
            WorkspaceInfo wkInfo,
            ISolveWorkingBranch solveWorkingBranch,
            ISaveControlledContentAsPrivate saveControlledContentAsPrivate,
            ChangesTreeOperations changesTreeOperations,
            LastCreatedFiles lastCreatedFiles,
            XlinksPendingToDelete xlinksPendingToDelete,
            int workspaceLockPid,
            int operationProcessId,
            IVirtualFileLastEdit wkTree,
            IVirtualFileLastEdit wkChangesTree,
            IShowNotification showNotification)
        {
            if (!WorkspaceLock.IsOperationAllowed(workspaceLockPid, operationProcessId))
            {
                LockingOperationType lockingOperationType = WorkspaceLock.ReadLockingOperationType(
                    root, localFiles);

                showNotification.ShowWorkspaceLockedNotification(
                    wkInfo.Name, lockingOperationType);

                return false;
            }

            string cmPath = CmPath.FromWindows(path);

            try
            {
                List<WalkTree.NodeWithPath> _;
                MountPointWithPath mount = WalkTree.GetMountPointWithPath(root, cmPath, out _);

                // Items under an xlink already pending deletion skip all further checks.
                if (IsUnderXlinkPendingToRemove(_, xlinksPendingToDelete))
                    return true;

                if (!IsUnderModifiableXlink.Check(
                        cmPath,
                        mount.Id,
                        "delete",
                        _,
                        changesTreeOperations,
                        showNotification))
                {
                    return false;
                }

                if (solveWorkingBranch.GetWorkingBranchIdByMount(root, mount) == -1)
                {
                    mLog.ErrorFormat(
                        "Could not delete '{0}' because there is no checkout branch.",
                        cmPath);

                    showNotification.ShowError(
                        Localization.Get().GetString(Localization.Name.CantDeleteItemNotificationTitle),
                        Localization.Get().GetString(
                            Localization.Name.CantDeleteItemNoWorkingBranchNotificationMessage,
                            cmPath));

                    return false;
                }

                // A directory passed here is allowed once the checks pass, without move detection.
                if (node.IsDirectory())
                    return true;

                return TryHandleSpecialMove(
                    root,
                    node,
                    path, cmPath,
                    changesTreeOperations,
                    saveControlledContentAsPrivate,
                    lastCreatedFiles,
                    WorkspaceLock.IsLocked(workspaceLockPid),
                    wkTree, wkChangesTree);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Could not delete item '{0}': {1}", cmPath, ex.Message);

                if (mLog.IsDebugEnabled())
                    mLog.DebugFormat("StackTrace:{0}{1}",
                        Environment.NewLine, ex.StackTrace);

                showNotification.ShowError(
                    Localization.Get().GetString(Localization.Name.CantDeleteItemNotificationTitle),
                    Localization.Get().GetString(
                        Localization.Name.CantDeleteItemUnexpectedErrorNotificationMessage,
                        cmPath, ex.Message));

                return false;
            }
        }

        /// <summary>
        /// Removes node from the tree after the Can* checks. Private nodes are removed directly.
        /// Controlled ones, when the lock allows, are deleted in the change tree (with lock
        /// release), dropped as special-edit destinations and then removed, and timestamps are
        /// bumped unless the workspace is locked. Under a forbidden lock the controlled node stays
        /// in the tree.
        /// </summary>
        internal static void CleanUp(
            Node root,
            Node node,
            string path,
            WorkspaceLocalFiles localFiles,
            string wkName,
            ISolveWorkingBranch solveWorkingBranch,
            IUnlockItem unlockItem,
            ChangesTreeOperations changesTreeOperations,
            SpecialEditMovedCandidates specialEditCandidates,
            int workspaceLockPid,
            int operationProcessId,
            IVirtualFileLastEdit wkTree,
            IVirtualFileLastEdit wkChangesTree,
            XlinksPendingToDelete xlinksPendingToDelete,
            IShowNotification showNotification)
        {
            // Private nodes need no lock check and no change-tree entry.
            if (!node.IsControlled())
            {
                DeleteChild(root, node, path);
                return;
            }

            if (!WorkspaceLock.IsOperationAllowed(workspaceLockPid, operationProcessId))
            {
                LockingOperationType lockingOperationType = WorkspaceLock.ReadLockingOperationType(
                    root, localFiles);

                showNotification.ShowWorkspaceLockedNotification(
                    wkName, lockingOperationType);

                return;
            }

            DeleteControlled(
                root, node, path,
                solveWorkingBranch, unlockItem,
                changesTreeOperations,
                xlinksPendingToDelete,
                showNotification);


            // Forgets any special-edit move candidate whose destination is this path.
            specialEditCandidates.TryDeleteByDestination(path);
            DeleteChild(root, node, path);

            if (WorkspaceLock.IsLocked(workspaceLockPid))
                return;

            SetControlledContentAsChanged(wkTree, wkChangesTree, null);
        }

        /// <summary>
        /// Pairs the checks with CleanUp, passing null as the xlink pending list, so no xlink is
        /// registered or skipped. Private nodes skip the checks, and CleanUp repeats the lock check
        /// for controlled ones.
        /// </summary>
        internal static bool TryDelete(
            Node root,
            Node node,
            string path,
            WorkspaceLocalFiles localFiles,
            WorkspaceInfo wkInfo,
            ISolveWorkingBranch solveWorkingBranch,
            IUnlockItem unlockItem,
            ISaveControlledContentAsPrivate saveControlledContentAsPrivate,
            ChangesTreeOperations changesTreeOperations,
            SpecialEditMovedCandidates specialEditCandidates,
            LastCreatedFiles lastCreatedFiles,
            int workspaceLockPid,
            int operationProcessId,
            IVirtualFileLastEdit wkTree,
            IVirtualFileLastEdit wkChangesTree,
            IShowNotification showNotification)
        {
            if (node.IsControlled())
            {
                if (node.IsDirectory())
                {
                    if (!CanDeleteControlledDir(
                            root,
                            node,
                            path,
                            localFiles,
                            wkInfo.Name,
                            solveWorkingBranch,
                            changesTreeOperations,
                            null,
                            workspaceLockPid,
                            operationProcessId,
                            showNotification))
                    {
                        return false;
                    }
                }
                else
                {
                    if (!CanDeleteControlledFile(
                            root,
                            node,
                            path,
                            localFiles,
                            wkInfo,
                            solveWorkingBranch,
                            saveControlledContentAsPrivate,
                            changesTreeOperations,
                            lastCreatedFiles,
                            null,
                            workspaceLockPid,
                            operationProcessId,
                            wkTree,
                            wkChangesTree,
                            showNotification))
                    {
                        return false;
                    }
                }
            }

            CleanUp(
                root,
                node,
                path,
                localFiles,
                wkInfo.Name,
                solveWorkingBranch,
                unlockItem,
                changesTreeOperations,
                specialEditCandidates,
                workspaceLockPid,
                operationProcessId,
                wkTree,
                wkChangesTree,
                null,
                showNotification);

            return true;
        }

        /// <summary>
        /// Stamps both virtual files with one shared UtcNow value, so they report the same edit
        /// time. markFilesAsDirty is optional, and every call in this class passes null.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static void SetControlledContentAsChanged(
            IVirtualFileLastEdit wkTree,
            IVirtualFileLastEdit wkChangesTree,
            IMarkFilesAsDirty markFilesAsDirty)
        {
            DateTime updateTime = DateTime.UtcNow;
            wkTree.Update(updateTime);
            wkChangesTree.Update(updateTime);

            if (markFilesAsDirty == null)
                return;

            markFilesAsDirty.UpdateWkTrees();
        }

        /// <summary>
        /// Turns the private directories above a controlled item's new location into added
        /// directories. GetPrivateNodesFromTopToBottom yields them outermost first. Each one gets a
        /// local add revision with a fresh item id from localItemIdSequencer. Their AddInfo objects
        /// are chained, so a single Add at the topmost path records all of them.
        /// </summary>
        static bool TryAddParents(
            Node root,
            string parentPath,
            RepId repId,
            RepositorySpec repSpec,
            long checkoutBranchId,
            ChangesTreeOperations changesTreeOperations,
            LocalItemIdSequencer localItemIdSequencer)
        {
            List<WalkTree.NodeWithPath> nodes =
                WalkTree.GetPrivateNodesFromTopToBottom(root, parentPath);

            // Null or empty means no private ancestors were found, and the caller then refuses the
            // rename.
            if (nodes == null || nodes.Count == 0)
            {
                mLog.ErrorFormat(
                    "Could not found private parents to add from '{0}'", parentPath);

                return false;
            }

            AddInfo firstAddInfo = null;
            AddInfo lastAddInfo = null;

            foreach (WalkTree.NodeWithPath nodeWithPath in nodes)
            {
                RevisionInfo revInfo = LocalRevisionInfoBuilder.BuildLocalAddRevisionInfo(
                    repId,
                    checkoutBranchId,
                    localItemIdSequencer.GeItemId());

                // The node becomes controlled as a directory in place, keeping its local creation
                // time.
                nodeWithPath.Node.InitControlled(
                    nodeWithPath.Node.GetLocalCreationTime(),
                    System.IO.FileAttributes.Directory, 0,
                    repSpec, revInfo, null, -1);

                AddInfo addInfo = new AddInfo(nodeWithPath.Node.Name,
                    EnumItemType.Directory, -1, EnumRevisionType.FromWorkspace);

                addInfo.RevInfo = revInfo;

                // Example: private nodes [x, x/y] give x.Add(y), then one
                // changesTreeOperations.Add with x's path and x's AddInfo.
                if (firstAddInfo == null)
                {
                    firstAddInfo = addInfo;
                    lastAddInfo = addInfo;
                    continue;
                }

                lastAddInfo.Add(addInfo);
                lastAddInfo = addInfo;
            }

            changesTreeOperations.Add(nodes[0].Path, firstAddInfo);
            return true;
        }

        /// <summary>
        /// Refuses to rename xlinks, to move across mounts, to move under an xlink the check
        /// rejects, and to rename on mounts without a working branch. Otherwise it adds private
        /// destination parents, may check out for a special-edit rename, records the move,
        /// registers file moves as special-edit candidates, and finally moves the node.
        /// </summary>
        static bool TryRenameControlled(
            Node root,
            Node node,
            Node parentSrc, Node parentDst,
            string path, string newPath,
            WorkspaceInfo wkInfo,
            ISolveWorkingBranch solveWorkingBranch,
            ILockItem lockItem,
            ChangesTreeOperations changesTreeOperations,
            SpecialEditMovedCandidates specialEditCandidates,
            bool bIsWorkspaceLocked,
            IVirtualFileLastEdit wkTree,
            IVirtualFileLastEdit wkChangesTree,
            IMarkFilesAsDirty markFilesAsDirty,
            LocalItemIdSequencer localItemIdSequencer,
            IShowNotification showNotification)
        {
            string cmPath = CmPath.FromWindows(path);
            string cmNewPath = CmPath.FromWindows(newPath);

            // The destination mount comes from the new parent's path, because the node isn't at
            // newPath until MoveNode runs.
            string cmNewParentPath = CmPath.FromWindows(GetParentWinFspPath.Get(newPath));

            if (node.ControlledInfo.Xlink != null)
            {
                mLog.ErrorFormat(
                    "Could not rename '{0}' because it's an Xlink.", cmPath);

                showNotification.ShowError(
                    Localization.Get().GetString(Localization.Name.CantMoveItemNotificationTitle),
                    Localization.Get().GetString(
                        Localization.Name.CantMoveItemIsXlinkNotificationMessage, cmPath));

                return false;
            }

            List<WalkTree.NodeWithPath> srcParentXlinkNodes;
            MountPointWithPath mount = WalkTree.GetMountPointWithPath(
                root, cmPath, out srcParentXlinkNodes);

            List<WalkTree.NodeWithPath> dstParentXlinkNodes;
            MountPointWithPath dstMount = WalkTree.GetMountPointWithPath(
                root, cmNewParentPath, out dstParentXlinkNodes);

            // Mount ids must match exactly. Moving between a mount and an xlinked mount is
            // refused.
            if (!mount.Id.Equals(dstMount.Id))
            {
                mLog.ErrorFormat(
                    "Could not rename '{0}' to '{1}' because the source and the destination are not on the same mount point.",
                    cmPath, cmNewPath);

                showNotification.ShowError(
                    Localization.Get().GetString(Localization.Name.CantMoveItemNotificationTitle),
                    Localization.Get().GetString(
                        Localization.Name.CantMoveItemDifferentMountPointsNotificationMessage, cmPath));

                return false;
            }

            if (!IsUnderModifiableXlink.Check(
                    cmPath, mount.Id, "move", srcParentXlinkNodes,
                    changesTreeOperations, showNotification))
            {
                return false;
            }

            BranchInfo checkoutBranch = solveWorkingBranch.GetWorkingBranchByMount(root, mount);
            if (checkoutBranch == null)
            {
                mLog.ErrorFormat(
                    "Could not rename '{0}' because there is no checkout branch.",
                    cmPath);

                showNotification.ShowError(
                    Localization.Get().GetString(Localization.Name.CantMoveItemNotificationTitle),
                    Localization.Get().GetString(
                        Localization.Name.CantMoveItemNoWorkingBranchNotificationMessage, cmPath));

                return false;
            }

            // Private parents are added before the move is recorded, using the node's repository
            // and the checkout branch id.
            if (!parentDst.IsControlled() && !TryAddParents(
                    root,
                    cmNewParentPath,
                    node.ControlledInfo.RevInfo.RepId,
                    node.ControlledInfo.RepSpec,
                    checkoutBranch.Id,
                    changesTreeOperations,
                    localItemIdSequencer))
            {
                mLog.ErrorFormat(
                    "Could not rename '{0}' to '{1}' because '{2}' is private.",
                    cmPath, cmNewPath, cmNewParentPath);

                showNotification.ShowError(
                    Localization.Get().GetString(Localization.Name.CantMoveItemNotificationTitle),
                    Localization.Get().GetString(
                        Localization.Name.CantMoveItemPrivateParentsCantBeAddedNotificationMessage, cmPath));

                return false;
            }

            string dstName = GetNameFromWinFspPath.Get(newPath);

            // Within one directory, a rename that SpecialEditNames classifies as a special edit
            // checks the item out first, always asking for an exclusive lock. A node that is
            // already checked out skips this.
            if (parentSrc == parentDst &&
                SpecialEditNames.IsSpecialEditRename(node.Name, dstName) &&
                !node.ControlledInfo.IsCheckedOut &&
                !TryPerfomCheckout(
                    node, cmPath, mount, wkInfo, checkoutBranch, lockItem, changesTreeOperations, true, showNotification))
                return false;

            // Recorded only after every refusal point, so a refused rename leaves the change tree
            // untouched. Parents added by TryAddParents are the exception.
            changesTreeOperations.Move(cmPath, cmNewPath);

            // Only files are registered as special-edit move candidates, with both paths and both
            // names.
            if (!node.IsDirectory())
                specialEditCandidates.RegisterMove(path, newPath, node.Name, dstName);

            if (!bIsWorkspaceLocked)
                SetControlledContentAsChanged(wkTree, wkChangesTree, null);

            // The Node tree is updated last, after the change tree and timestamps.
            MoveNode(node, parentSrc, parentDst, dstName);
            return true;
        }

        /// <summary>
        /// Performs the checkout once the caller has resolved the mount and branch. The change tree
        /// records it before the node is marked checked out on coBranch for PlasticDriveUser.USER,
        /// so an exception from the tree leaves the node unchanged. Exceptions are logged, shown
        /// and returned as false.
        /// </summary>
        static bool TryPerfomCheckout(
            Node node,
            string cmPath,
            MountPointWithPath mount,
            WorkspaceInfo wkInfo,
            BranchInfo coBranch,
            ILockItem lockItem,
            ChangesTreeOperations changesTreeOperations,
            bool tryExclusiveLock,
            IShowNotification showNotification)
        {
            try
            {
                if (tryExclusiveLock)
                {
                    Node.Controlled controlled = node.ControlledInfo;

                    // A refused exclusive checkout stops before anything is recorded.
                    if (!TryGetExclusiveCheckout.Try(
                            wkInfo, mount, controlled.RevInfo, cmPath, coBranch, lockItem, showNotification))
                    {
                        return false;
                    }
                }

                changesTreeOperations.Checkout(cmPath);

                node.Checkout(coBranch.Id, PlasticDriveUser.USER);

                return true;
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Could not checkout item '{0}': {1}", cmPath, ex.Message);

                if (mLog.IsDebugEnabled())
                    mLog.DebugFormat("StackTrace:{0}{1}",
                        Environment.NewLine, ex.StackTrace);

                showNotification.ShowError(
                    Localization.Get().GetString(Localization.Name.CantCheckoutItemNotificationTitle),
                    Localization.Get().GetString(
                        Localization.Name.CantCheckoutItemUnexpectedErrorNotificationMessage,
                        node.Name, ex.Message));

                return false;
            }
        }

        /// <summary>
        /// Finds the parent node from the parent part of childPath and detaches child from it.
        /// </summary>
        static void DeleteChild(Node root, Node child, string childPath)
        {
            Node parentSrcNode = WalkTree.Find(root, GetParentWinFspPath.Get(childPath));
            parentSrcNode.DeleteChild(child);
        }

        /// <summary>
        /// Records the deletion of a controlled item and releases the locks found for it. Unlock
        /// failures are shown and logged but never stop the delete, so the change-tree delete runs
        /// in every case.
        /// </summary>
        static void DeleteControlled(
            Node root,
            Node node,
            string path,
            ISolveWorkingBranch solveWorkingBranch,
            IUnlockItem unlockItem,
            ChangesTreeOperations changesTreeOperations,
            XlinksPendingToDelete xlinksPendingToDelete,
            IShowNotification showNotification)
        {
            ISolveBranchNameForUnlock solveBranchNameForUnlock =
                new SolveBranchNameForUnlock(root, solveWorkingBranch);

            Node.Controlled controlled = node.ControlledInfo;
            string cmPath = CmPath.FromWindows(path);

            if (node.IsDirectory())
            {
                try {
                    // Unlock candidates come from the changed nodes under the directory path, with
                    // branches resolved through SolveBranchNameForUnlock.
                    unlockItem.UnlockItems(
                        FindUnlockCandidates.FindUnderDir(
                            controlled.RepSpec,
                            changesTreeOperations.FindChangedOnPath(cmPath),
                            solveBranchNameForUnlock));
                }
                catch (Exception ex) {
                    showNotification.ShowError(
                        Localization.Get().GetString(Localization.Name.CantUnlockItemNotificationTitle),
                        Localization.Get().GetString(
                            Localization.Name.CantUnlockItemsUnderPathNotificationMessage, cmPath, ex.Message));

                    mLog.ErrorFormat(
                        "Locks under '{0}' cannot be released. Error:{1}", cmPath, ex.Message);
                }

                changesTreeOperations.Delete(cmPath);

                // Pairs with the registration in CanDeleteControlledDir.
                if (controlled.Xlink != null && xlinksPendingToDelete != null)
                    xlinksPendingToDelete.Unregister(node);

                return;
            }

            // Only checked-out files go through an unlock; any other file goes straight to the
            // delete.
            if (controlled.IsCheckedOut)
            {
                TreeChangedNode changedNode = changesTreeOperations.FindChangedOnPath(cmPath);

                // The branch for the unlock is resolved from the changed node found at this path.
                BranchInfo branchInfo = solveBranchNameForUnlock.GetBranchName(
                    controlled.RepSpec, changedNode);

                try {
                    unlockItem.UnlockItem(
                        controlled.RepSpec,
                        GetMountRelativeCmPath.FromChgNode(changedNode),
                        controlled.RevInfo.ItemId,
                        branchInfo);
                }
                catch (Exception ex) {
                    mLog.ErrorFormat(
                        "The lock of '{0}' cannot be released. Error:{1}", cmPath, ex.Message);

                    showNotification.ShowError(
                        Localization.Get().GetString(Localization.Name.CantUnlockItemNotificationTitle),
                        Localization.Get().GetString(
                            Localization.Name.CantUnlockItemNotificationMessage,
                            cmPath, ex.Message));
                }
            }

            changesTreeOperations.Delete(cmPath);
        }

        /// <summary>
        /// Detects a delete of a controlled file that LastCreatedFiles links to a newly created
        /// file as a move. When every check holds, the new node inherits the controlled identity
        /// and the change tree records a move from the old path to the new one. The old content is
        /// then saved as private and the old node loses its controlled info. True lets the delete
        /// go ahead; false refuses it.
        /// </summary>
        static bool TryHandleSpecialMove(
            Node root,
            Node node,
            string path, string cmPath,
            ChangesTreeOperations changesTreeOperations,
            ISaveControlledContentAsPrivate saveControlledContentAsPrivate,
            LastCreatedFiles lastCreatedFiles,
            bool bIsWorkspaceLocked,
            IVirtualFileLastEdit wkTree,
            IVirtualFileLastEdit wkChangesTree)
        {
            string dstPath;
            string dstName;

            Node dstParentNode;
            LastCreatedFiles.CreateFileInfo entryInfo;

            // No linked created file means an ordinary delete.
            if (lastCreatedFiles.TryGetMovedDestinationForDeletedFile(node, out entryInfo))
            {
                dstPath = GetParentWinFspPath.Get(entryInfo.Path);
                dstName = GetNameFromWinFspPath.Get(entryInfo.Path);

                // Each check here returns true, leaving a normal delete, when the created file was
                // renamed since, its parent is missing or private, or another node now holds the
                // name.
                if (!PathHelper.IsSameName(dstName, entryInfo.Node.Name))
                    return true;

                dstParentNode = WalkTree.Find(root, dstPath);
                if (dstParentNode == null)
                    return true;

                if (!dstParentNode.IsControlled())
                    return true;

                if (!ReferenceEquals(dstParentNode.GetChildByName(dstName), entryInfo.Node))
                    return true;

                // A detected move isn't applied while the workspace is locked, so the delete is
                // refused instead.
                if (bIsWorkspaceLocked)
                    return false;

                Node.Controlled controlled = node.ControlledInfo;

                entryInfo.Node.SetControlledInfo(
                    controlled.RepSpec,
                    controlled.RevInfo,
                    null,
                    controlled.FsProtection,
                    controlled.LocalInfo);

                string entryInfoCmPath = CmPath.FromWindows(entryInfo.Path);

                // The move goes from the deleted file's path to the created file's full path.
                changesTreeOperations.Move(cmPath, entryInfoCmPath);

                // Saved while node still carries its controlled info; CleanControlledInfo runs
                // only afterwards.
                saveControlledContentAsPrivate.Save(node, path);

                node.CleanControlledInfo();

                SetControlledContentAsChanged(wkTree, wkChangesTree, null);
            }

            return true;
        }

        /// <summary>
        /// Detaches from the source parent before adding under the new name, so a same-parent
        /// rename works as a removal followed by a re-add.
        /// </summary>
        static void MoveNode(Node node, Node parentSrc, Node parentDst, string newName)
        {
            parentSrc.DeleteChild(node);
            parentDst.AddChild(node, newName);
        }

        /// <summary>
        /// Returns true when any node in parentXlinkNodes is registered as pending deletion. A null
        /// pending list always gives false.
        /// </summary>
        static bool IsUnderXlinkPendingToRemove(
            List<WalkTree.NodeWithPath> parentXlinkNodes, XlinksPendingToDelete xlinksPendingToDelete)
        {
            if (xlinksPendingToDelete == null)
                return false;

            foreach (WalkTree.NodeWithPath nodeWithPath in parentXlinkNodes)
            {
                if (xlinksPendingToDelete.Contains(nodeWithPath.Node))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Shared by every method for errors and debug stack traces.
        /// </summary>
        static readonly ILog mLog = LogManager.GetLogger("plasticfs");
    }
}
