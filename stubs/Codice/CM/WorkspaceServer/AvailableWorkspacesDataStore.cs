// Stand-in for the client library's workspaces file: plain text, one workspace a line,
//   name|path|id|dynamic-or-regular|initial tree spec (optional)
// Blank lines and lines starting with '#' are skipped.
using System;
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common;

namespace Codice.CM.WorkspaceServer
{
    public static class AvailableWorkspacesDataStore
    {
        public static List<WorkspaceInfo> GetWorkspaces(string filePath)
        {
            List<WorkspaceInfo> result = new List<WorkspaceInfo>();
            foreach (string line in File.ReadAllLines(filePath))
            {
                string[] fields = SplitLine(line);
                if (fields == null)
                    continue;

                result.Add(new WorkspaceInfo(
                    fields[0], fields[1], Guid.Parse(fields[2]),
                    ParseType(fields[3])));
            }
            return result;
        }

        // The tree spec a new workspace starts from, or null when none is recorded.
        public static string GetInitialTreeSpec(string filePath, Guid wkId)
        {
            foreach (string line in File.ReadAllLines(filePath))
            {
                string[] fields = SplitLine(line);
                if (fields == null || Guid.Parse(fields[2]) != wkId)
                    continue;

                return fields.Length > 4 && fields[4].Length > 0 ? fields[4] : null;
            }
            return null;
        }

        public static void RemoveInitialTreeSpec(string filePath, Guid wkId)
        {
            string[] lines = File.ReadAllLines(filePath);
            bool bChanged = false;

            for (int i = 0; i < lines.Length; i++)
            {
                string[] fields = SplitLine(lines[i]);
                if (fields == null || fields.Length < 5 || Guid.Parse(fields[2]) != wkId)
                    continue;

                lines[i] = string.Join(SEPARATOR.ToString(), fields, 0, 4);
                bChanged = true;
            }

            if (bChanged)
                File.WriteAllLines(filePath, lines);
        }

        static string[] SplitLine(string line)
        {
            string trimmed = line.Trim();
            if (trimmed.Length == 0 || trimmed[0] == '#')
                return null;

            string[] fields = trimmed.Split(SEPARATOR);
            if (fields.Length < 4)
                throw new FormatException("Wrong workspace line: " + line);

            for (int i = 0; i < fields.Length; i++)
                fields[i] = fields[i].Trim();

            return fields;
        }

        static WorkspaceInfo.Type ParseType(string text)
        {
            if (text.Equals("dynamic", StringComparison.OrdinalIgnoreCase))
                return WorkspaceInfo.Type.FileSystem;
            if (text.Equals("regular", StringComparison.OrdinalIgnoreCase))
                return WorkspaceInfo.Type.Regular;

            throw new FormatException("Wrong workspace type: " + text);
        }

        const char SEPARATOR = '|';
    }
}
