/*
 * Pairs a virtual tree node with a reference counter. History and InfoFiles treat the result of
 * RefRelease as the signal to drop the node from their open-item maps.
 */
namespace PlasticFs.Writable.Dynamic
{
    internal class RefcountedNode
    {
        internal Tree.Node Node { get { return mNode; } }

        internal RefcountedNode(Tree.Node node)
        {
            mNode = node;
            mCountReferences = default;
        }

        internal void RefAcquire()
        {
            mCountReferences.Acquire();
        }

        internal bool RefRelease()
        {
            return mCountReferences.Release();
        }

        readonly Tree.Node mNode;
        CountReferences mCountReferences;
    }
}
