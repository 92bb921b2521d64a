/*
 * Recognises file-name pairs produced when an editor saves by renaming: a name that gains a '~'
 * and .tmp suffix, a name ending in one of AUTODESK_EXTENSIONS that gains six characters, and
 * .blend, .blend1 and .blend@ names. IsSpecialEditRename checks whether a new name extends an old
 * one in one of these ways. IsValidSourceAndDestination looks only at the endings of a move's
 * source and destination names. Every suffix and prefix test ignores case.
 */
using System.Linq;

namespace PlasticFs.Writable
{
    internal static class SpecialEditNames
    {
        internal static bool IsSpecialEditRename(string oldName, string newName)
        {
            return IsTmpEditRename(oldName, newName)
                || IsAutodeskEditRename(oldName, newName)
                || IsBlenderEditRename(oldName, newName);
        }

        /// <summary>
        /// Does not check that one name extends the other: a name without .tmp moving to a .tmp
        /// name passes, as does .blend to .blend1, and .blend@ back to .blend.
        /// </summary>
        internal static bool IsValidSourceAndDestination(string srcName, string dstName)
        {
            if (!HasTmpExtension(srcName) && HasTmpExtension(dstName))
                return true;

            if (!HasAutodeskTempExtension(srcName) && HasAutodeskTempExtension(dstName))
                return true;

            if (HasBlenderExtension(srcName) && HasBlenderNumberTempExtension(dstName))
                return true;

            if (HasBlenderAtTempExtension(srcName) && HasBlenderExtension(dstName))
                return true;

            return false;
        }

        static bool IsTmpEditRename(string oldName, string newName)
        {
            // Example: old a.txt (5 chars) and new a.txt~1.tmp (11 chars) pass, since 11 > 5 + 5,
            // the name ends in .tmp, starts with a.txt and has '~' at index 5; a.txt~.tmp has only
            // 10 chars and fails.
            if (newName.Length <= oldName.Length + TMP_EXTENSION_WITH_DELIMITER_TILDE_CHARS)
                return false;

            if (!HasTmpExtension(newName))
                return false;

            if (!newName.StartsWith(oldName, System.StringComparison.OrdinalIgnoreCase))
                return false;

            // The length check above guarantees that index oldName.Length exists in newName.
            return newName[oldName.Length] == TILDE;
        }

        static bool IsBlenderEditRename(string oldName, string newName)
        {
            // Passes only when the old name ends in .blend1 and the new name is that name plus
            // exactly one character.
            if (newName.Length != oldName.Length + 1)
                return false;

            if (!newName.StartsWith(oldName, System.StringComparison.OrdinalIgnoreCase))
                return false;

            if (oldName.EndsWith(BLENDER_EXTENSION, System.StringComparison.OrdinalIgnoreCase))
                return false;

            return HasBlenderNumberTempExtension(oldName);
        }

        static bool HasBlenderExtension(string name)
        {
            // The name must be longer than the extension, so a name that is only .blend does not
            // count.
            return name.Length > BLENDER_EXTENSION_LENGTH
                && name.EndsWith(BLENDER_EXTENSION, System.StringComparison.OrdinalIgnoreCase);
        }

        static bool HasBlenderNumberTempExtension(string name)
        {
            return name.Length > BLENDER_TEMP_NUM_EXTENSION_LENGTH &&
                name.EndsWith(BLENDER_TEMP_NUM_EXTENSION, System.StringComparison.OrdinalIgnoreCase);
        }

        static bool HasBlenderAtTempExtension(string name)
        {
            return name.Length > BLENDER_TEMP_AT_EXTENSION_LENGTH &&
                name.EndsWith(BLENDER_TEMP_AT_EXTENSION, System.StringComparison.OrdinalIgnoreCase);
        }

        static bool IsAutodeskEditRename(string oldName, string newName)
        {
            if (oldName.Length < AUTODESK_EXTENSION_LENGTH)
                return false;

            // The new name must be the old name followed by exactly six more characters, and the
            // old name must end in one of AUTODESK_EXTENSIONS.
            if (newName.Length != oldName.Length + AUTODESK_NUMBER_WITH_EXTENSION_LENGTH)
                return false;

            if (!newName.StartsWith(oldName, System.StringComparison.OrdinalIgnoreCase))
                return false;

            return AUTODESK_EXTENSIONS.Any((ext) => oldName.EndsWith(ext, System.StringComparison.OrdinalIgnoreCase));
        }

        static bool HasTmpExtension(string name)
        {
            return name.Length > TMP_EXTENSION_LENGTH
                && name.EndsWith(TMP_EXTENSION, System.StringComparison.OrdinalIgnoreCase);
        }

        static bool HasAutodeskTempExtension(string name)
        {
            // IndexOf searches a window only ext.Length characters wide, ending six characters
            // before the end, so it matches only an extension in exactly that spot; e.g.
            // scene.maabcdef (14 chars) finds .ma at index 5.
            return name.Length > (AUTODESK_EXTENSION_LENGTH + AUTODESK_NUMBER_WITH_BINARY_EXTENSION_LENGTH)
                && AUTODESK_EXTENSIONS.Any((ext) =>
                    name.Length > AUTODESK_NUMBER_WITH_EXTENSION_LENGTH + ext.Length &&
                    name.IndexOf(ext, name.Length - AUTODESK_NUMBER_WITH_EXTENSION_LENGTH - ext.Length, ext.Length,
                        System.StringComparison.OrdinalIgnoreCase) > 0);
        }

        static readonly string[] AUTODESK_EXTENSIONS = new string[] { ".ma", ".mb", ".max", ".chr" };

        const string TMP_EXTENSION = ".tmp";
        const int TMP_EXTENSION_LENGTH = 4;
        /// <summary>
        /// Length of the '~' plus .tmp.
        /// </summary>
        const int TMP_EXTENSION_WITH_DELIMITER_TILDE_CHARS = 5;
        const char TILDE = '~';

        const string BLENDER_EXTENSION = ".blend";
        const int BLENDER_EXTENSION_LENGTH = 6;
        const string BLENDER_TEMP_NUM_EXTENSION = ".blend1";
        const int BLENDER_TEMP_NUM_EXTENSION_LENGTH = 7;
        const string BLENDER_TEMP_AT_EXTENSION = ".blend@";
        const int BLENDER_TEMP_AT_EXTENSION_LENGTH = 7;

        const int AUTODESK_EXTENSION_LENGTH = 4;
        const int AUTODESK_NUMBER_WITH_EXTENSION_LENGTH = 6;
        const int AUTODESK_NUMBER_WITH_BINARY_EXTENSION_LENGTH = 5;
    }
}
