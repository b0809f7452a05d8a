/*
 * Plain data for one remote listing entry, where Path holds the full remote path and Extension is
 * derived from it.
 */
using System.IO;

namespace PriraTor.Connectors.Sftp.Library.Models
{
    public class FtpNode
    {
        public string Name { get; set; }
        public long Size { get; set; }
        public string Path { get; set; }
        public bool IsDirectory { get; set; }
        public bool IsSymbolicLink { get; set; }
        public string Extension
        {
            get
            {
                // Directories and links report null, even when their name contains a dot.
                if (!IsDirectory && !IsSymbolicLink)
                {
                    return System.IO.Path.GetExtension(Path);
                }

                return null;
            }
        }
    }
}
