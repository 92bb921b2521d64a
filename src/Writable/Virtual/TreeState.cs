/*
 * Tracks whether an in-memory tree and its backing file agree, using four states. Events from the
 * client, from in-memory edits, and from this process's own reads and writes move it between them.
 */
namespace PlasticFs.Writable.Virtual
{
    internal class TreeState
    {
        public enum State
        {
            FileNotCreated,
            PendingChangesInMemory,
            NeedsReadingFromFile,
            UpToDate
        }

        public State CurrentState { get { return mCurrentState; } }

        public bool NeedsWritingToFile()
        {
            return CurrentState == State.PendingChangesInMemory ||
                CurrentState == State.FileNotCreated;
        }

        public void OnFileCreated()
        {
            if (mCurrentState == State.FileNotCreated)
                mCurrentState = State.PendingChangesInMemory;
        }

        /// <summary>
        /// A client change always wins, even over unsaved in-memory changes.
        /// </summary>
        public void OnFileChangedByClient()
        {
            mCurrentState = State.NeedsReadingFromFile;
        }

        /// <summary>
        /// In-memory changes are ignored until the file exists, and while a client change still
        /// awaits reading.
        /// </summary>
        public void OnChangedInMemory()
        {
            if (mCurrentState == State.NeedsReadingFromFile ||
                mCurrentState == State.FileNotCreated)
                return;

            mCurrentState = State.PendingChangesInMemory;
        }

        public void OnFileReadByPlasticFs()
        {
            if (mCurrentState == State.NeedsReadingFromFile)
                mCurrentState = State.UpToDate;
        }

        /// <summary>
        /// Example: FileNotCreated, then OnFileCreated gives PendingChangesInMemory, and
        /// OnFileWrittenByPlasticFs ends in UpToDate.
        /// </summary>
        public void OnFileWrittenByPlasticFs()
        {
            if (NeedsWritingToFile())
                mCurrentState = State.UpToDate;
        }

        private State mCurrentState = State.FileNotCreated;
    }
}
