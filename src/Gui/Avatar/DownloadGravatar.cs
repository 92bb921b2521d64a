using System.IO;
using System.Net;

namespace PlasticFs.Gui.Avatar
{
    /// <summary>
    /// Downloads the public avatar of an email to the given file. An email with no avatar, or no
    /// network, gives false.
    /// </summary>
    internal static class DownloadGravatar
    {
        internal static bool TryDownloadGravatar(string email, string destinationPath)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(destinationPath));

            try
            {
                using (WebClient client = new WebClient())
                {
                    client.DownloadFile(string.Format(
                        GRAVATAR_URL, OwnerImage.GetEmailHash(email)), destinationPath);
                }
                return true;
            }
            catch (WebException)
            {
                return false;
            }
        }

        // d=404 asks for an error instead of a generic picture when the email has no avatar.
        const string GRAVATAR_URL = "https://www.gravatar.com/avatar/{0}?s=140&d=404";
    }
}
