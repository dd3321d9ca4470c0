/*
 * Converts a recipient's M-Files property values into an Adobe Sign participant set.
 * ToAdobeSignSigner fills in the email, optional security option, routing order and role. When
 * restricted documents exist, it calls RestrictDocumentVisibility to choose the documents this
 * recipient may see. Unless editing, it then checks each visible document's signature tags for
 * this recipient's numbered placeholders.
 */
using IO.Swagger.model.agreements;
using System.Collections.Generic;
using System.Linq;

namespace AdobeSignVaultApp
{
    public class MFAdobeSignSigner
    {
        public string Name { get; protected set; }
        public string EmailLwr { get; protected set; } //Email lowercase
        public int Role { get; protected set; }
        public int Authentication { get; protected set; }
        public string CountryCode { get; protected set; }
        public string PhoneNumber { get; protected set; }
        public string RoutingOrder { get; protected set; }
        public int SignerGroupPropID { get; protected set; }
        public string AccessCode { get; protected set; }
        public int? signerObjectID { get; protected set; }

        #region Public functions

        /// <summary>
        /// Name and email values must be present because they are read directly. Country code and
        /// phone may be null and then stay null. The routing order is stored as text and parsed
        /// back to an int when the participant is built.
        /// </summary>
        public MFAdobeSignSigner(
            MFilesAPI.PropertyValue name,
            MFilesAPI.PropertyValue email,
            int role,
            int authentication,
            MFilesAPI.PropertyValue countryCode,
            MFilesAPI.PropertyValue phoneNumber,
            int routingOrder,
            string accessCode,
            int additionalSignerPropertyID,
            int signerObjectID
            )
        {
            Name = name.TypedValue.GetValueAsUnlocalizedText();
            EmailLwr = email.TypedValue.GetValueAsUnlocalizedText().ToLower();
            Role = role;
            Authentication = authentication;
            CountryCode = countryCode is not null? countryCode.TypedValue.GetValueAsUnlocalizedText(): null;
            PhoneNumber = phoneNumber is not null? phoneNumber.TypedValue.GetValueAsUnlocalizedText(): null;
            RoutingOrder = routingOrder.ToString();
            AccessCode = accessCode;
            SignerGroupPropID = additionalSignerPropertyID;
            this.signerObjectID = signerObjectID;
        }

        /// <summary>
        /// Multiple documents are validated through mfDocs, whose FileIDs are matched against the
        /// ID lists. index is the recipient's zero-based position, and placeholders are numbered
        /// from index + 1.
        /// </summary>
        public ParticipantSetInfo ToAdobeSignSigner(
            int index,
            MFAdobeSignDocumentsOutgoing mfDocs,
            List<string> unrestrictedDocIDsList,
            List<string> restrictedDocIDsList,
            List<int> allowedSignerGroupPropertyIDs,
            bool editing
            )
        {
            ParticipantSetInfo signer = new();

            //Member
            List<ParticipantSetMemberInfo> memberInfos = new();
            ParticipantSetMemberInfo member = new();
            member.Email = EmailLwr;

            // Values of 1 or less leave the member without a security option. Larger values are
            // cast directly to the enum: 2 adds the access code as password, 3 adds phone info,
            // and other values set only the method.
            if (Authentication > 1)
            {
                member.SecurityOption = new ParticipantSecurityOption
                {
                    AuthenticationMethod = (ParticipantSecurityOption.AuthenticationMethodEnum)Authentication
                };

                if (Authentication == 2)
                {
                    member.SecurityOption.Password = AccessCode;
                }
                else if (Authentication == 3)
                {
                    member.SecurityOption.PhoneInfo = new PhoneInfo(CountryCode, PhoneNumber);
                }
            }

            memberInfos.Add(member);
            signer.MemberInfos = memberInfos;

            //Order
            signer.Order = int.Parse(RoutingOrder);
            //Role
            signer.Role = (ParticipantSetInfo.RoleEnum)Role;

            // With no restricted documents, VisiblePages is not set and no signature checks run.
            if (restrictedDocIDsList.Count > 0)
            {
                this.RestrictDocumentVisibility(unrestrictedDocIDsList, restrictedDocIDsList, signer, allowedSignerGroupPropertyIDs, SignerGroupPropID);
                /*-----------------For Signers----------------*/
                if (!editing)
                {
                    if (signer.VisiblePages.Count == 0)
                    {
                        throw new InformationalException("Some of the recipients won't be able to see any of the documents assigned to them.");
                    }

                    // Each visible document must carry at least one of the three placeholder kinds
                    // for this recipient. Example: index 0 looks for placeholders numbered 1. Any
                    // exception during the lookup leaves the flag false and reports the document.
                    foreach (string doc in signer.VisiblePages)
                    {
                        MFAdobeSignDocumentOutgoing referencedDoc = (MFAdobeSignDocumentOutgoing)mfDocs.MFDocs.Where(d => d.FileID == doc).SingleOrDefault();
                        bool signatureFound = false; //clear flag

                        try
                        {
                            signatureFound =
                                referencedDoc.DocumentTags.Signatures.Contains(MFTags.SignaturePlaceholder(index + 1)) ||
                                referencedDoc.DocumentTags.Signatures.Contains(MFTags.SignatureBlockPlaceholder(index + 1)) ||
                                referencedDoc.DocumentTags.Signatures.Contains(MFTags.DigitalSignaturePlaceholder(index + 1));
                        }
                        catch { }
                        if (!signatureFound)
                        {
                            throw new InformationalException($"Some signature fields for the recipients are missing from document {referencedDoc.Name}.");
                        }
                    } //foreach (var doc in signer.VisiblePages)

                    // Because the restricted list is non-empty here, equal counts mean the
                    // recipient received only unrestricted documents. Example: with 2 unrestricted
                    // and 1 restricted document, an allowed recipient sees 3 and any other sees 2.
                    if (signer.VisiblePages.Count == unrestrictedDocIDsList.Count)
                    {
                        // Scan restricted documents for this recipient's signature
                        foreach (string doc in restrictedDocIDsList)
                        {
                            MFAdobeSignDocumentOutgoing referencedDoc = (MFAdobeSignDocumentOutgoing)mfDocs.MFDocs.Where(d => d.FileID == doc).SingleOrDefault();
                            bool signatureFound = false; //clear flag

                            try
                            {
                                signatureFound =
                                    referencedDoc.DocumentTags.Signatures.Contains(MFTags.SignaturePlaceholder(index + 1)) ||
                                    referencedDoc.DocumentTags.Signatures.Contains(MFTags.SignatureBlockPlaceholder(index + 1)) ||
                                    referencedDoc.DocumentTags.Signatures.Contains(MFTags.DigitalSignaturePlaceholder(index + 1));
                            }
                            catch { }
                            // A placeholder for this recipient inside a document they cannot see
                            // is rejected.
                            if (signatureFound)
                            {
                                throw new InformationalException($"The restricted document {referencedDoc.Name} has signature fields for recipients who are not allowed to see the document.");
                            }
                        }
                    }
                }

            }

            return signer;
        }

        public void RestrictDocumentVisibility(
            List<string> unrestrictedDocIDsList,
            List<string> restrictedDocIDsList,
            ParticipantSetInfo signer,
            List<int> allowedSignerGroupPropertyIDs,
            int signerGroupPropID
            )
        {
            // Recipients whose group property ID is in the allowed list see unrestricted plus
            // restricted documents, in that order. All others get the unrestricted list object
            // itself, not a copy.
            if (allowedSignerGroupPropertyIDs.Contains(signerGroupPropID))
            {
                signer.VisiblePages = unrestrictedDocIDsList.Concat(restrictedDocIDsList).ToList();
            }
            else
            {
                signer.VisiblePages = unrestrictedDocIDsList;
            }
        }
        #endregion
    }
}
