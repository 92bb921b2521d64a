// Stand-in for the client library's command output and the file a workspace status is saved to
// (one change a line: change kinds, item type, path, and the former path of a move).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Codice.Client.BaseCommands
{
    public interface ICmdNotifier
    {
        void DisplayObject(object obj);
        void NotifyError(string msg);
        void NotifyException(Exception ex, object obj);
        void NotifyMessage(string msg);
        void NotifyMessageWrite(string msg);
        void NotifyRawError(string msg, params object[] rawFields);
        void NotifyRawMessage(string msg, params object[] rawFields);
        void SetEncoding(Encoding encoding);
    }

    public static class SerializeChanges
    {
        public static void Serialize(FileStream stream, List<ChangeInfo> changes)
        {
            StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(false));
            foreach (ChangeInfo change in changes)
            {
                writer.Write(change.ChangeTypes + "\t" + change.DataType + "\t" + change.Path);
                writer.WriteLine(change.OldPath != null ? "\t" + change.OldPath : string.Empty);
            }
            writer.Flush();
        }
    }
}
