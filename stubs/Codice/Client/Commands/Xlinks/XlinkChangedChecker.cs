// Stand-in for the client library's check of whether a pending change moved an xlink to another
// target (another changeset or repository).
namespace Codice.Client.Commands.Xlinks
{
    public static class XlinkChangedChecker
    {
        public static bool IsTargetChanged(ClientXlink xlink, ClientXlink changedXlink)
        {
            if (changedXlink == null)
                return false;

            return xlink.ChangesetGuid != changedXlink.ChangesetGuid
                || !Equals(xlink.RepSpec, changedXlink.RepSpec);
        }
    }
}
