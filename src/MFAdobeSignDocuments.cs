/*
 * Holds the temporary PDF files that travel between an M-Files object and an Adobe Sign agreement,
 * and writes signed results back into the vault. The incoming subclass asks the agreement for its
 * document list and builds one downloaded document per entry, a single combined document, and an
 * optional audit-trail summary. The outgoing subclass downloads the object's PDF files so their
 * signature tags can be read. The shared list MFDocs owns every document, so disposing the
 * collection disposes each one. UploadToMFiles matches each downloaded file to an existing object
 * file by GUID mapping, ID or name, and otherwise adds it as a new file.
 */
using MFiles.VAF.Common;
using MFiles.VAF.Configuration.Logging;
using MFilesAPI;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace AdobeSignVaultApp
{
    public abstract class MFAdobeSignDocuments : IDisposable
    {
        // Flag: Has Dispose already been called?
        private bool disposed = false;

        private ILogger Logger { get; } = LogManager.GetLogger(typeof(MFAdobeSignDocuments));

        public string DirectoryPath { get; protected set; }
        /// <summary>
        /// Filled only by the subclass constructors; every entry is disposed with the collection,
        /// so callers should not dispose entries separately.
        /// </summary>
        public List<MFAdobeSignDocument> MFDocs = new List<MFAdobeSignDocument>();

        #region Deconstructor

        public MFAdobeSignDocuments(string directoryPath)
        {
            DirectoryPath = directoryPath;
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Child documents are disposed only on an explicit Dispose call; from the finalizer they
        /// are left alone because each document has its own finalizer.
        /// </summary>
        protected void Dispose(bool disposing)
        {
            if (disposed)
                return;
            if (disposing)
            {
                foreach (MFAdobeSignDocument mfDoc in this.MFDocs)
                {
                    mfDoc.Dispose();
                }
            }
            disposed = true;
        }

        ~MFAdobeSignDocuments()
        {
            Dispose(false);
        }

        #endregion

        /// <summary>
        /// Each document in MFDocs is placed by trying, in order, the GUID mapping, the file ID or
        /// name, and finally adding a new file. objectFiles should be the object's current files
        /// for objVer.
        /// </summary>
        public void UploadToMFiles(Vault vault, ObjVer objVer, ObjectFiles objectFiles, Configuration config)
        {
            // Finding number of non-summary files in the current list of AdobeSignDocuments
            int nonSummaryFilesCount = this.MFDocs.Count;
            // The summary is left out of the count when the configuration excludes it, because it
            // will not be stored. Example: a regular file plus a summary with the summary excluded
            // gives a count of 1.
            if (!config.AdvancedConf.AdobeSign_Summary_Include && this.IncludesSummary())
            {
                nonSummaryFilesCount = nonSummaryFilesCount - 1;
            }


            // Example: one signed file plus a summary with the summary included gives a count of
            // 2, so the object becomes multi-file and the second upload cannot replace the first.
            if (nonSummaryFilesCount > 1 || (nonSummaryFilesCount == 1 && config.AdvancedConf.AdobeSign_Summary_Include && this.IncludesSummary()))
            {
                // There are more than 1 files in the Adobe Sign Agreement (or one + summary), make sure the object is multi-file type to prevent overwriting.
                vault.ObjectOperations.SetSingleFileObject(objVer, false);
            }

            PropertyValue fileIDMappings = null;
            Dictionary<string, int> mappingsDictionary = new Dictionary<string, int>();
            // Deserialize mappings
            if (config.AdvancedConf.AdobeSign_Use_File_GUID_For_Replication)
            {
                // Any error while reading or parsing the mapping property is swallowed. The GUID
                // branch below then runs only if both the property and a non-null dictionary were
                // obtained.
                try
                {
                    fileIDMappings = vault.ObjectPropertyOperations.GetProperty(objVer, config.AdvancedPropConf.MF_PD_AdobeSign_FilesIDMapping.ID);
                    // The JSON maps a file GUID (key) to an M-Files file ID (value), and the
                    // lookup below goes from value to key.
                    mappingsDictionary = JsonConvert.DeserializeObject<Dictionary<string, int>>(fileIDMappings.TypedValue.Value.ToString());
                }
                catch (Exception) { }
            }

            foreach (MFAdobeSignDocument sDoc in this.MFDocs)
            {
                bool fileReplaced = false;

                // Replace GUID provided in File ID -> GUID mapping property with the file coming from Adobe Sign
                if (config.AdvancedConf.AdobeSign_Use_File_GUID_For_Replication && fileIDMappings != null && mappingsDictionary != null)
                {
                    string guid = null;
                    foreach (KeyValuePair<string, int> mapping in mappingsDictionary)
                    {
                        // The document's FileID is parsed as an integer for each entry and
                        // compared with the mapped file ID. The first match wins.
                        if (sDoc.FileID != null && mapping.Value.Equals(Int32.Parse(sDoc.FileID)))
                        {
                            guid = mapping.Key;
                            break;
                        }
                    }

                    if (guid != null)
                    {
                        foreach (ObjectFile mFile in objectFiles)
                        {
                            if (guid.Equals(mFile.FileGUID))
                            {
                                fileReplaced = true;
                                // The Adobe Sign file is uploaded as new content over the object
                                // file whose FileGUID matches the mapped GUID.
                                vault.ObjectFileOperations.UploadFile(mFile.ID, mFile.FileVer.Version, sDoc.FilePath);
                                break;
                            }
                        }
                    }
                }



                // If file by GUID was not found, try using file ID to replace the file
                if (!fileReplaced && !sDoc.IsSummary && config.AdvancedConf.AdobeSign_Use_File_GUID_For_Replication)
                {
                    // Only a warning is logged here. The file is still placed by the ID and name
                    // branches below, and the debug flag decides whether the object title and file
                    // name are included.
                    if (config.AdvancedConf.AdobeSign_Write_Debug_Information)
                    {
                        string message = string.Format("Document '{0}' (ID {1}) has no file ID to GUID mapping available for file '{2}', fall back to uploading file using ID.\n\n",
                            vault.ObjectPropertyOperations.GetProperty(objVer, (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefNameOrTitle).TypedValue.DisplayValue,
                            objVer.ID, sDoc.Name);

                        Logger?.Log(LogLevel.Warn, $"{message}");
                    }
                    else
                    {
                        string message = string.Format("Document (ID {0}) has no file ID to GUID mapping available  for file (ID {1}), fall back to uploading file using ID.\n\n",
                            objVer.ID, sDoc.FileID);

                        Logger?.Log(LogLevel.Warn, $"{message}");
                    }




                }


                if (!fileReplaced)
                {
                    // A non-summary document without a FileID has no link to an object file, so it
                    // is placed by the object's file mode or by matching its name.
                    if (sDoc.FileID == null && !sDoc.IsSummary)
                    {
                        // Downloaded from Adobe Sign
                        if (vault.ObjectOperations.IsSingleFileObject(objVer))
                        {
                            fileReplaced = true;
                            // M-Files API collections are 1-based, so this is the object's only
                            // file, which is overwritten.
                            ObjectFile singleFile = objectFiles[1];
                            vault.ObjectFileOperations.UploadFile(singleFile.ID, singleFile.FileVer.Version, sDoc.FilePath);
                        }
                        else
                        {
                            foreach (ObjectFile mFile in objectFiles)
                            {
                                string title = mFile.Title;
                                if (!string.IsNullOrWhiteSpace(mFile.Extension))
                                {
                                    title = title + "." + mFile.Extension;
                                }

                                // Both sides are compared as title plus extension, with the dot
                                // added only when an extension exists. Example: object file
                                // "Contract" with "pdf" matches document "Contract" with Extension
                                // "pdf".
                                string name = sDoc.Name;
                                if (!string.IsNullOrWhiteSpace(sDoc.Extension))
                                {
                                    name = name + "." + sDoc.Extension;
                                }

                                if (title == name)
                                {
                                    fileReplaced = true;
                                    vault.ObjectFileOperations.UploadFile(mFile.ID, mFile.FileVer.Version, sDoc.FilePath);
                                    break;
                                }
                            }

                            if (!fileReplaced)
                            {
                                fileReplaced = true;
                                vault.ObjectFileOperations.AddFile(objVer, sDoc.Name, sDoc.Extension, sDoc.FilePath);
                            }
                        }
                    }
                    else
                    {
                        // Existing file(s) from MFiles
                        foreach (ObjectFile mFile in objectFiles)
                        {
                            // Everything else, including summary documents, is matched by
                            // comparing the M-Files file ID with FileID as text.
                            if (mFile.ID.ToString() == sDoc.FileID)
                            {
                                fileReplaced = true;
                                vault.ObjectFileOperations.UploadFile(mFile.ID, mFile.FileVer.Version, sDoc.FilePath);
                                break;
                            }
                        }
                    }
                }


                // Add new file by name
                // Summary of multifile agreements not injected into MFiles
                if (!fileReplaced)
                {
                    // A summary is written only when the configuration includes it. It replaces an
                    // existing file whose Title equals the summary name; otherwise it is added as
                    // a new file.
                    if (sDoc.IsSummary)
                    {
                        if (config.AdvancedConf.AdobeSign_Summary_Include)
                        {
                            foreach (ObjectFile mFile in objectFiles)
                            {
                                if (mFile.Title == sDoc.Name)
                                {
                                    fileReplaced = true;
                                    vault.ObjectFileOperations.UploadFile(mFile.ID, mFile.FileVer.Version, sDoc.FilePath);
                                    break;
                                }
                            }

                            if (!fileReplaced)
                            {
                                vault.ObjectFileOperations.AddFile(objVer, sDoc.Name, sDoc.Extension, sDoc.FilePath);
                            }
                        }
                    }
                    else
                    {
                        // A non-summary document that no branch could place is added as a new file
                        // under its own name and extension, and this is logged.
                        vault.ObjectFileOperations.AddFile(objVer, sDoc.Name, sDoc.Extension, sDoc.FilePath);
                        Logger.Log(LogLevel.Info, $"Could not resolve ID  of document (ID {objVer.ID}). A new file with original name was uploaded to M-Files.");
                    }
                }
            }
        }

        /// <summary>
        /// True when at least one document in MFDocs was built with transient document ID "0".
        /// </summary>
        public bool IncludesSummary()
        {
            return this.MFDocs.Exists((MFAdobeSignDocument i) => i.IsSummary == true);
        }
    }

    public class MFAdobeSignDocumentsIncoming : MFAdobeSignDocuments
    {
        private ILogger Logger { get; } = LogManager.GetLogger(typeof(MFAdobeSignDocumentsIncoming));

        public src.Helper.MFilesAgreement Agreement { get; protected set; }

        #region Construction

        /// <summary>
        /// Builds the documents in a fixed order: regular or combined documents first, then the
        /// summary. Each construction downloads its file immediately.
        /// </summary>
        public MFAdobeSignDocumentsIncoming(
            IO.Swagger.Api.AgreementsApi agreementsApi,
            string authorization,
            src.Helper.MFilesAgreement mfilesAgreement,
            VaultApplication vaultApp
            ): base(vaultApp.DirectoryPath)
        {
            Agreement = mfilesAgreement;

            IO.Swagger.model.agreements.AgreementDocuments documents = null;
            try
            {
                // Errors from the document list request are rethrown unchanged, so a failed call
                // aborts the whole construction.
                documents = agreementsApi.GetAllDocuments(
            authorization,
            Agreement: mfilesAgreement.AgreementEvent.agreement.id,
            xApiUser: string.IsNullOrWhiteSpace(mfilesAgreement.XApiUser) ? null : $"email:{mfilesAgreement.XApiUser}"
            );
            }
            catch (Exception) { throw; }

            string msg = $"Agreement documents: {(documents is null ? "No documents." : documents.ToJson())}";
            Logger?.Log(LogLevel.Info, $"{msg}");

            // Use the combined document if the property is set on the agreement object.
            bool combinedDocument = mfilesAgreement?.ObjectVersionAndProperties?.Properties?.GetProperty(102) != null;
            // A null response skips the loop entirely. Whether any file exists then depends only
            // on the summary step below.
            for (int i = 0; documents != null && i < documents.Documents.Count; i++)
            {
                MFDocs.Add(new MFAdobeSignDocumentIncoming(
                    agreementsApi: agreementsApi,
                    authorization: authorization,
                    mfilesAgreement: mfilesAgreement,
                    document: documents.Documents[i],
                    combinedDocument: combinedDocument,
                    directoryPath: vaultApp.DirectoryPath,
                    includeSummary: vaultApp.CurrentConfiguration().AdvancedConf.AdobeSign_Summary_Include,
                    summaryName: vaultApp.CurrentConfiguration().AdvancedConf.AdobeSign_Summary_Document_Name
                    ));
                // With a combined document, the first list entry produces the single combined file
                // and the remaining entries are skipped.
                if (combinedDocument)
                {
                    break;
                }
            }

            // Since we're not generating the audit trail with a combined document, we need to call GetAuditTrail() directly.
            // NOTE : The summary file will only be added if the combined document isn't being used.
            if (!combinedDocument && vaultApp.CurrentConfiguration().AdvancedConf.AdobeSign_Summary_Include)
            {
                // A pseudo-document with ID "0" makes the base constructor set IsSummary. This
                // leads the document constructor to fetch the audit trail under the configured
                // summary name.
                MFDocs.Add(new MFAdobeSignDocumentIncoming(
                    agreementsApi: agreementsApi,
                    authorization: authorization,
                    mfilesAgreement: mfilesAgreement,
                    document: new IO.Swagger.model.agreements.Document("0", null, null, null, null),
                    combinedDocument: false,
                    directoryPath: vaultApp.DirectoryPath,
                    includeSummary: vaultApp.CurrentConfiguration().AdvancedConf.AdobeSign_Summary_Include,
                    summaryName: vaultApp.CurrentConfiguration().AdvancedConf.AdobeSign_Summary_Document_Name
                    ));
            }

            // Construction fails with a user-facing message when neither documents nor a summary
            // were produced.
            if (MFDocs.Count == 0)
                throw new InformationalException($"No documents were received from Adobe Acrobat Sign. If the issue persists, contact your M-Files administrator.");
        }


        #endregion
    }

    public class MFAdobeSignDocumentsOutgoing : MFAdobeSignDocuments
    {
        #region Constructor

        /// <summary>
        /// Only PDF files are sent; the extension check ignores case. A file titled like the
        /// configured summary is skipped, so a previously stored audit trail is not sent again.
        /// </summary>
        public MFAdobeSignDocumentsOutgoing(Vault vault, List<MFAdobeSignObjectFile> objFiles, string directoryPath, Configuration config): base(directoryPath)
        {
            foreach (MFAdobeSignObjectFile objFile in objFiles)
            {
                if ((objFile.Extension.ToLower() == "pdf") && objFile.Title != config.AdvancedConf.AdobeSign_Summary_Document_Name)
                    MFDocs.Add(new MFAdobeSignDocumentOutgoing(vault, objFile, directoryPath));
            }

            // Nothing left to be sent to Adobe Sign?
            if (MFDocs.Count == 0)
                throw new InformationalException($"The object doesn't have any PDF documents to be sent for signing.");
        }

        /// <summary>
        /// The cast is valid because the outgoing constructor adds only outgoing documents. Reading
        /// DocumentTags creates each document's tag object on first access from its downloaded
        /// file.
        /// </summary>
        public List<MFAdobeSignDocumentTags> GetDocumentTags()
        {
            List<MFAdobeSignDocumentTags> docTags = new List<MFAdobeSignDocumentTags>();
            foreach(MFAdobeSignDocumentOutgoing doc in MFDocs)
            {
                docTags.Add(doc.DocumentTags);
            }
            return docTags;
        }
        #endregion
    }
}
