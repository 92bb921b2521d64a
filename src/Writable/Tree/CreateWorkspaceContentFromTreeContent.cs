/*
 * Turns a TreeContent selector tree into the workspace's in-memory Node tree. Create makes a root
 * node with id 0 and calls Assign on it. Assign initializes each node as controlled with the
 * shared timestamp, attributes, size, rep spec, revision and xlink, then creates and fills its
 * children depth-first. Each child's rep spec comes from GetChildRepSpec, so xlinks switch
 * repositories for their subtree. Unresolved xlinks below the root become childless directory
 * nodes with a shared placeholder revision, and an error notification is shown for each.
 */
using Codice.Client.Commands;
using Codice.Client.Commands.Xlinks;
using Codice.Client.Common;
using Codice.CM.Common;
using Codice.CM.Common.Tree;
using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace PlasticFs.Writable.Tree
{
    static class CreateWorkspaceContentFromTreeContent
    {
        internal static Node Create(
            DateTime now, TreeContent treeContent, IShowNotification showNotification)
        {
            Node root = new Node(0);

            Assign(treeContent.GetRootRepSpec(), now, root, treeContent.Tree,
                true, showNotification);

            return root;
        }

        internal static void Assign(
            RepositorySpec repSpec, DateTime now, Node node, TreeNode selectorNode,
            bool bIsRoot, IShowNotification showNotification)
        {
            ClientXlink selectorXlink = XlinkTreeNode.GetXlink(
                selectorNode) as ClientXlink;

            // The root is never handled as an unresolved xlink. Below it, an unresolved xlink's
            // children are not created.
            if (selectorXlink != null && selectorXlink.IsUnresolved && !bIsRoot)
            {
                AssignUnresolvedXlink(now, node, selectorNode, selectorXlink);
                ShowUnresolvedXlinkError(showNotification, selectorXlink);
                return;
            }

            // A symlink gets ReparsePoint and anything else Normal. Directories and xlinks are
            // then forced to Directory, so an xlink shows as a folder even when its node is not
            // flagged as a directory.
            FileAttributes attributes = selectorNode.IsSymlink() ?
                FileAttributes.ReparsePoint : FileAttributes.Normal;
            if (selectorNode.IsDirectory() || selectorXlink != null)
                attributes = FileAttributes.Directory;

            node.InitControlled(
                now,
                attributes,
                selectorNode.RevInfo.Size,
                repSpec,
                selectorNode.RevInfo,
                selectorXlink,
                selectorNode.ItemFSProtection);

            if (!selectorNode.HasChildren)
                return;

            foreach (TreeNode child in selectorNode.Children)
            {
                Node node2 = node.CreateChild(child.Name);
                Assign(GetChildRepSpec(child, repSpec), now, node2, child, false,
                    showNotification);
            }
        }

        internal static void ShowUnresolvedXlinkError(IShowNotification showNotification, ClientXlink xlink)
        {

            // Without a notifier the error is dropped, while the placeholder node has already been
            // created.
            if (showNotification is null)
            {
                return;
            }

            Localization localization = Localization.Get();

            string title = localization.GetString(
                    Localization.Name.UnresolvedXlinkNotificationTitle);

            string message = localization.GetString(
                Localization.Name.UnresolvedXlinkNotificationMessage,
                xlink.Name,
                xlink.ChangesetGuid,
                xlink.RepSpec.Name,
                xlink.RepSpec.Server);

            showNotification.ShowError(title, message);
        }

        private static void AssignUnresolvedXlink(
            DateTime now,
            Node node,
            TreeNode selectorNode,
            ClientXlink selectorXlink)
        {
            node.InitControlled(
                now,
                FileAttributes.Directory,
                DummyRevInfo.Size,
                selectorXlink.RepSpec,
                DummyRevInfo,
                selectorXlink,
                selectorNode.ItemFSProtection);
        }

        /// <summary>
        /// Non-xlink children inherit the parent rep spec, and fully absolute xlinks use their own.
        /// For relative xlinks, each flag swaps in one part of the parent's spec. For example, with
        /// RelativeServer true and RelativeRepository false, the result is the xlink's repository
        /// name on the parent's server.
        /// </summary>
        private static RepositorySpec GetChildRepSpec(TreeNode child, RepositorySpec parentRepSpec)
        {
            if (!XlinkTreeNode.IsXlinkNode(child))
            {
                return parentRepSpec;
            }

            Xlink xlink = XlinkTreeNode.GetXlink(child);
            if (!(xlink.RelativeServer || xlink.RelativeRepository))
            {
                return xlink.RepSpec;
            }

            string repository = xlink.RelativeRepository ? parentRepSpec.Name : xlink.RepSpec.Name;
            string resolvedServer = xlink.RelativeServer ? parentRepSpec.Server : xlink.RepSpec.Server;
            return RepositorySpec.BuildFromNameAndResolvedServer(repository, resolvedServer);
        }

        /// <summary>
        /// The placeholder revision is built once, when the type is initialized. All its ids and
        /// the changeset are -1, the owner is the current user's SEID, and the timestamp is fixed
        /// at that moment. Every unresolved xlink shares this one instance.
        /// </summary>
        static CreateWorkspaceContentFromTreeContent()
        {
            DummyRevInfo = new RevisionInfo
            {
                Id = -1L,
                ParentId = -1L,
                BranchId = -1L,
                Owner = UserInfo.Get().GetCurrentSEID(),
                CheckedOut = false,
                Changeset = -1L,
                UtcTimeStamp = DateTime.UtcNow
            };
        }

        static readonly RevisionInfo DummyRevInfo;
    }
}
