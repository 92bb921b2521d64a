/*
 * Uploads each bindings file in the list to a repository on the given server, one whole file per
 * call, through the item handler of the shared connection. A single pooled buffer serves the whole
 * run: each file read refills it, and the finally block returns it even when an upload throws.
 * Unreadable, oversized and empty files are skipped without stopping the rest.
 */
using System;
using System.Collections.Generic;

using Codice.Client.Common;
using Codice.CM.Common;
using Codice.CM.Interfaces;
using Codice.LogWrapper;

namespace PlasticFs.Ml
{
    internal static class UploadBindings
    {
        internal static void FromFiles(string server, RepId repId, List<string> filePaths)
        {
            IItemHandler itemHandler = CmConnection.Get().GetItemHandler(server);

            ObjectDataInfoWithSize dataInfo = new ObjectDataInfoWithSize();
            // Each file goes up as a single segment, so every upload is marked as the last one.
            dataInfo.bLastSegment = true;

            // The 4,194,304-byte buffer size is also the largest file that can be uploaded.
            int bufferSize = UPLOAD_CHUNK_SIZE;
            byte[] buffer = Codice.Utils.Buffers.FlexibleBufferPool.Shared.
                TakeBufferUsingConfiguredWaitTime(bufferSize);
            dataInfo.Data = buffer;

            int successUploads = 0;

            try
            {
                foreach (string filePath in filePaths)
                {
                    dataInfo.Length = ReadBindingsFile(filePath, dataInfo.Data, bufferSize);

                    // Skips empty files, which return 0, and failed reads, which return -1.
                    if (dataInfo.Length <= 0)
                        continue;

                    // An exception here is not caught: it ends the loop and skips the count log,
                    // but the buffer is still returned.
                    itemHandler.UploadBindingsFile(repId, dataInfo);
                    
                    successUploads++;
                }

                mLog.InfoFormat(
                    "Bindings files uploaded: {0}.", 
                    successUploads);
            }
            finally 
            {
                Codice.Utils.Buffers.FlexibleBufferPool.Shared.ReturnBuffer(buffer);
            }
        }

        static int ReadBindingsFile(string filePath, byte[] buffer, int bufferSize)
        {
            try
            {
                using (System.IO.FileStream stream = System.IO.File.OpenRead(filePath))
                {
                    // The whole file goes up as one last segment, so one that does not fit the
                    // buffer is not uploaded rather than cut short.
                    if (stream.Length > bufferSize)
                    {
                        throw new System.IO.IOException(string.Format(
                            "The file is larger than {0} bytes.", bufferSize));
                    }

                    // A file of exactly 4,194,304 bytes fits, and the byte count that Read returns
                    // becomes the upload length.
                    return stream.Read(buffer, 0, bufferSize);
                }
            }
            catch (Exception e)
            {
                mLog.ErrorFormat(
                    "There was an error reading bindings file for upload '{0}'. {1}", 
                    filePath, e.Message);
                mLog.DebugFormat("StackTrace:{0}{1}", 
                    Environment.NewLine, e.StackTrace);
                return -1; 
            }
        }

        const int UPLOAD_CHUNK_SIZE = 4194304;

        static readonly ILog mLog = LogManager.GetLogger("PredictiveDownloadGenerateMlBindings");
    }
}
