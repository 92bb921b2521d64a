/*
 * Counts references, and Release reports true once one or no reference remains, leaving the count
 * unchanged in that case.
 */
namespace PlasticFs.Writable.Dynamic
{
    internal struct CountReferences
    {
        internal void Acquire()
        {
            mRefCount++;
        }

        internal bool Release()
        {
            if (mRefCount > 1)
            {
                mRefCount--;
                return false;
            }

            return true;
        }

        int mRefCount;
    }
}
