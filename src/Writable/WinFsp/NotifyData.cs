/*
 * One queued change: a path relative to the mount root and the kind of change.
 */
namespace PlasticFs.Writable.WinFsp
{
    internal struct NotifyData
    {
        public readonly string RelativePath;
        public readonly NotifyType Type;

        public NotifyData(string relativePath, NotifyType type)
        {
            RelativePath = relativePath;
            Type = type;
        }
    }
}
