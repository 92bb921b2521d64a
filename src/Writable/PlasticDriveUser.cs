/*
 * Exposes a single static SEID built from a fixed user name.
 */
using Codice.CM.Common;


namespace PlasticFs.Writable
{
    internal static class PlasticDriveUser
    {
        internal static readonly SEID USER = new SEID("plasticdrive", false);
    }
}
