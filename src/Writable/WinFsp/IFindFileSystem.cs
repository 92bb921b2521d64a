namespace PlasticFs.Writable.WinFsp
{
    /// <summary>
    /// Finds the mounted file system that holds an absolute path, so a symlink can be followed
    /// into another mounted workspace.
    /// </summary>
    internal interface IFindFileSystem
    {
        bool TryFromPath(
            string fullPath,
            out PlasticFileSystem fileSystem,
            out string fsRootedPath);
    }
}
