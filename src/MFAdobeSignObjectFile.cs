using System;
using MFilesAPI;

namespace AdobeSignVaultApp
{
    /// <summary>
    /// The details of an M-Files object file that are needed when sending it to Adobe Acrobat Sign.
    /// </summary>
    public class MFAdobeSignObjectFile
    {
        /// <summary>
        /// Copies every detail when the object is built, so later reads do not go back to the
        /// M-Files file object.
        /// </summary>
        public MFAdobeSignObjectFile(ObjectFile file)
        {
            this.ID = file.ID;
            this.Title = file.Title;
            this.Extension = file.Extension;
            this.Version = file.Version;
            this.FileGUID = file.FileGUID;
            this.ChangeTimeUtc = file.ChangeTimeUtc;
            this.LogicalSize = file.LogicalSize;
            this.NameForFileSystem = file.GetNameForFileSystem();
        }

        public int ID { get; }
        public string Title { get; }
        public string Extension { get; }
        /// <summary>
        /// Version is the only value that can be changed after construction.
        /// </summary>
        public int Version { get; set; }
        public string FileGUID { get; }
        public DateTime ChangeTimeUtc { get; }
        public long LogicalSize { get; }
        public string NameForFileSystem { get; }
    }
}
