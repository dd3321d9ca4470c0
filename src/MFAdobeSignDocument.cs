using IO.Swagger.Api;
using IO.Swagger.model.agreements;
using System;
using System.IO;

namespace AdobeSignVaultApp
{
    // Represents single PDF file to send to Adobe Sign or received from AdobeSign
    public abstract class MFAdobeSignDocument : IDisposable
    {
        private bool Disposed = false;

        // Path to the file (will be created inside DirectoryPath)
        public string FilePath { get; private set; }

        // Name of the file without file extension
        public string Name { get; protected set; }

        // Extension of the file without leading dot (.)
        public string Extension { get; protected set; }

        // ID of the original document from MFines
        // Supplied on outgoing documents from MFiles to Adobe Sign, nullable
        public string FileID { get; private set; }

        // Ids of the document received from Adobe Sign, nullable
        public string TransientDocumentID { get; private set; }

        // Documentid = 0 when there are multiple files and don't want the combined document
        public bool IsSummary { get; private set; }

        #region Construction

        /// <summary>
        /// The directory path is joined to a random file name without a separator, so it must end
        /// with one. The random name keeps documents with the same Name from overwriting each
        /// other.
        /// </summary>
        public MFAdobeSignDocument(string name, string directoryPath, string fileID, string transientDocumentID)
        {
            // Format file path
            FilePath = directoryPath + Path.GetRandomFileName();
            Extension = "pdf";

            Name = name;
            FileID = fileID;
            TransientDocumentID = transientDocumentID;
            // A document id of "0" marks the summary entry, so for incoming documents the audit
            // trail is fetched instead of a single document.
            IsSummary = (transientDocumentID == "0");
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {

            // This guard makes repeated Dispose calls, and the finalizer after Dispose, do
            // nothing.
            if (Disposed)
                return;

            // Delete the temporary pdf document created
            if (File.Exists(FilePath))
                File.Delete(FilePath);

            Disposed = true;
        }

        ~MFAdobeSignDocument()
        {
            // If Dispose was never called, the finalizer still removes the temporary file.
            Dispose(false);
        }
        #endregion
    }

    public class MFAdobeSignDocumentIncoming : MFAdobeSignDocument
    {
        #region Construction

        public MFAdobeSignDocumentIncoming(
            AgreementsApi agreementsApi,
            string authorization,
            src.Helper.MFilesAgreement mfilesAgreement,
            Document document,
            bool combinedDocument,
            string directoryPath,
            bool includeSummary,
            string summaryName
        ) : base(document.Name, directoryPath, document.Label, document.Id)
        {
            // Data stays null for a summary entry when includeSummary is false. In that case no
            // file is written and FilePath does not exist.
            byte[] data = null;
            if (combinedDocument)
            {
                // A blank XApiUser is passed as null rather than as a bare "email:" prefix.
                data = agreementsApi.GetCombinedDocument(
                    authorization,
                    Agreement: mfilesAgreement.AgreementEvent.agreement.id,
                    xApiUser: string.IsNullOrWhiteSpace(mfilesAgreement.XApiUser) ? null : $"email:{mfilesAgreement.XApiUser}",
                    supportingDocuments: true,
                    includeSupportingDocumentIds: includeSummary
                    );
            }
            // If there are more than one documents in an agreement individual documents can be fetched too.
            else if (!IsSummary)
            {
                data = agreementsApi.GetDocument(
                    authorization,
                    Agreement: mfilesAgreement.AgreementEvent.agreement.id,
                    documentId: document.Id,
                    xApiUser: string.IsNullOrWhiteSpace(mfilesAgreement.XApiUser) ? null : $"email:{mfilesAgreement.XApiUser}"
                    );
            }
            // Even if there are multiple documents, we can fetch the audit trail separately
            else if (includeSummary)
            {
                data = agreementsApi.GetAuditTrail(
                    authorization,
                    Agreement: mfilesAgreement.AgreementEvent.agreement.id,
                    xApiUser: string.IsNullOrWhiteSpace(mfilesAgreement.XApiUser) ? null : $"email:{mfilesAgreement.XApiUser}"
                    );
                // The audit trail is stored under the summary name instead of the document's own
                // name.
                Name = summaryName;
            }

            // When Name already ends with ".pdf" the extension is left empty so it is not appended
            // twice. For example, "contract" gets "pdf", while "contract.pdf" gets "". The check
            // is case-sensitive.
            if (!Name.EndsWith(".pdf"))
            {
                Extension = "pdf";
            }
            else
            {
                Extension = "";
            }

            if (data != null)
            {
                // https://learn.microsoft.com/en-us/dotnet/api/system.io.memorystream.write
                using (var inMemoryPDF = new MemoryStream(data))
                using (var file = new FileStream(FilePath, FileMode.Create))
                {
                    inMemoryPDF.Seek(0, SeekOrigin.Begin);

                    // https://learn.microsoft.com/en-us/dotnet/api/system.io.stream.copyto
                    inMemoryPDF.CopyTo(file);
                    file.Close();
                }
            }
        }


        #endregion
    }

    public class MFAdobeSignDocumentOutgoing : MFAdobeSignDocument
    {
        private MFAdobeSignDocumentTags documentTags;

        #region Document Tags

        // Dictionary of Signature Fields indexed by assumed Recipient Order index
        public MFAdobeSignDocumentTags DocumentTags
        {
            get
            {
                // Tags are built on first access from the file that the constructor has already
                // downloaded.
                if (documentTags == null)
                {
                    documentTags = new MFAdobeSignDocumentTags(FilePath, FileID, Name);
                }
                return documentTags;
            }
            private set
            {
                documentTags = value;
            }
        }

        public bool UpdateRequired { get; private set; }

        #endregion

        #region Construction

        /// <summary>
        /// The name carries the extension, for example "Report" and "pdf" give "Report.pdf". The
        /// empty transient id keeps IsSummary false.
        /// </summary>
        public MFAdobeSignDocumentOutgoing(MFilesAPI.Vault vault,
            MFAdobeSignObjectFile objFile, string directoryPath)
            : base(objFile.Title + "." + objFile.Extension, directoryPath, objFile.ID.ToString(), "")
        {
            UpdateRequired = false;

            // Download the file to temp directory
            vault.ObjectFileOperations.DownloadFile(Int32.Parse(FileID), objFile.Version, FilePath);
        }


        #endregion
    }
}
