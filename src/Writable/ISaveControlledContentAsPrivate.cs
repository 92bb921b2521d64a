using PlasticFs.Writable.Tree;

namespace PlasticFs.Writable
{
    internal interface ISaveControlledContentAsPrivate
    {
        /// <summary>
        /// Keeps the node's revision content as its local content before the node stops being
        /// controlled.
        /// </summary>
        void Save(Node node, string path);
    }
}
