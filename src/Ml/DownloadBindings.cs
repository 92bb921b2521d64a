/*
 * Fetches a repository's bindings files from the server and saves each one as a separate local
 * file. ToFiles lists the files and groups consecutive names until the next one would push the
 * group past 4194304 bytes, the same value as GenerateMlBindings.MaxBindingsFileSize. It downloads
 * each group as one packet and passes it to WriteBindingsFiles, which unpacks the packet into
 * files named with a fresh GUID. ToFiles returns false only when the server lists no files.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.Client.Common;
using Codice.LogWrapper;
using Codice.Utils.Buffers;

namespace PlasticFs.Ml
{
    internal class DownloadBindings
    {
        static readonly ILog mLog = LogManager.GetLogger("PredictiveDownloadGenerateMlBindings");

        internal static bool ToFiles(
            RepositorySpec repSpec, RepId repId, string bindingsOutputDir)
        {
            var localItemHandler = CmConnection.Get().GetItemHandler(repSpec.Server);
            var files = localItemHandler.ListBindingsFiles(repId);
            if (files == null || files.Count == 0)
            {
                return false;
            }

            int fileCount = 0;

            ulong size = 0;
            var currentGroup = new System.Collections.Generic.List<string>();

            foreach (var file in files)
            {
                // For example, with files of 3, 2 and 1 MB, the second would bring the total to 5
                // MB, so the first is downloaded alone. The second and third, 3 MB together, go in
                // the final group after the loop.
                if (size + file.Size > 4194304)
                {
                    var data = localItemHandler.DownloadBindingsFiles(repId, currentGroup);
                    fileCount += WriteBindingsFiles(data, bindingsOutputDir);

                    size = 0;
                    currentGroup.Clear();
                }

                size += file.Size;
                currentGroup.Add(file.Name);
            }

            if(currentGroup.Count > 0)
            {
                var otherData = localItemHandler.DownloadBindingsFiles(repId, currentGroup);
                fileCount += WriteBindingsFiles(otherData, bindingsOutputDir);
            }

            mLog.InfoFormat("Bindings files downloaded: {0} ('{1}').", fileCount, bindingsOutputDir);
            return true;
        }

        static int WriteBindingsFiles(DataPacket packet, string outputDir)
        {
            int numBindingsDownloaded = 0;

            PacketFileReader reader = packet.GetReader();
            PacketFileReader.FileData fileData = new PacketFileReader.FileData();
            // One pooled buffer of the maximum bindings file size is reused for every file in the
            // packet. Each read overwrites fileData.Data, and only its first fileDataLength bytes
            // belong to the current file.
            byte[] buffer = FlexibleBufferPool.Shared
                .TakeBufferUsingConfiguredWaitTime(GenerateMlBindings.MaxBindingsFileSize);
            fileData.Data = buffer;

            try
            {
                while (!reader.Eof())
                {
                    int fileDataLength = reader.ReadFileData(ref fileData);
                    // CreateNew fails if the name already exists, so each file gets a new GUID and
                    // never replaces an earlier download.
                    using (System.IO.FileStream finalFile = new System.IO.FileStream(
                        System.IO.Path.Combine(outputDir, $"{System.Guid.NewGuid()}.bindings"), 
                        System.IO.FileMode.CreateNew, 
                        System.IO.FileAccess.Write))
                    {
                        finalFile.Write(fileData.Data, 0, fileDataLength);
                    }
                    numBindingsDownloaded++;
                }
            }
            catch (System.Exception ex)
            {
                // An error stops this packet but is only logged. The count of files already
                // written is still returned, and ToFiles goes on with the next group.
                mLog.ErrorFormat("There was an error writing bindings files.");
                mLog.DebugFormat("StackTrace:{0}{1}", System.Environment.NewLine, ex.StackTrace);
            }
            finally
            {
                // The reader is closed and the buffer returned to the pool whether or not writing
                // failed.
                reader.CloseRead();
                FlexibleBufferPool.Shared.ReturnBuffer(buffer);
            }

            return numBindingsDownloaded;
        }
    }
}
