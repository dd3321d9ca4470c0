/*
 * Collects signing recipients from lookup property values and turns them into participant sets.
 * AddSigners reads the objects a multi-select lookup points to in one batch call, checks that each
 * has a name and email (and a country code and phone number when authentication is 3), and appends
 * one MFAdobeSignSigner per object to the shared Signers list. Because it appends, AddSigners can
 * be called once per recipient group, and its duplicate check only sees signers added by earlier
 * calls. ToAdobeSignSigners is meant to run after all groups are added, converting each signer
 * with its position in the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AdobeSignVaultApp;
using MFilesAPI;
using MFiles.VAF.Common;

namespace AdobeSignVaultApp
{
    public class MFAdobeSignSigners
    {
        /// <summary>
        /// Read in AddSigners only, to decide whether a duplicate-recipient error message includes
        /// the recipient's name and email.
        /// </summary>
        public Configuration Config { get; protected set; }
        /// <summary>
        /// Grows with every AddSigners call and is never cleared here, so list order is the order
        /// signers were added, which becomes the index passed in ToAdobeSignSigners.
        /// </summary>
        public List<MFAdobeSignSigner> Signers { get; set; }
        public MFAdobeSignSigners(Configuration config)
        {
            Config = config;
            Signers = new List<MFAdobeSignSigner>();
        }

        /// <summary>
        /// Both ID arrays need at least two entries: name then email, and country code then phone
        /// number. A -1 name or email ID stops the request at once; -1 phone IDs are not checked
        /// here, and their lookups simply fail in the swallowed catches below.
        /// </summary>
        public void AddSigners(Vault vault, PropertyValue MSLUSigners, int[] nameEmailPropertyIDOfSigner, int role, int authentication, int[] phoneNumberPropertyIDOfSigner, int routingOrder, bool ignoreRoutingOrder, string accessCode, string propertyName, int additionalSignerPropertyID)
        {
            int signerNamePropertyID = nameEmailPropertyIDOfSigner[0];
            int signerEmailPropertyID = nameEmailPropertyIDOfSigner[1];
            int signerCountryCodePropertyID = phoneNumberPropertyIDOfSigner[0];
            int signerPhoneNumberPropertyID = phoneNumberPropertyIDOfSigner[1];

            if (signerNamePropertyID == -1) 
                throw new Exception("The document can't be sent for signing, because the alias for the name of the recipient is either not set or it is not unique in the vault.");

            if (signerEmailPropertyID == -1)
                throw new Exception("The document can't be sent for signing, because the alias for the email of the recipient is either not set or it is not unique in the vault.");

            // Gathering every referenced version first lets one server call return all recipients'
            // properties instead of one call per lookup.
            ObjVers batchSearchCriteria = new ObjVers();   //This is an object that could contain an array of ObjVer that needs to be looked up.
            
            foreach (MFilesAPI.Lookup l in MSLUSigners.TypedValue.GetValueAsLookups())
            {
                ObjVer signerObjVer = new ObjVer();
                signerObjVer.Type = l.ObjectType;
                signerObjVer.ID = l.Item;
                signerObjVer.Version = l.Version;
                // An index of -1 appends to the end, keeping lookup order.
                batchSearchCriteria.Add(-1, signerObjVer);
            }

            foreach (ObjectVersionAndProperties result in vault.ObjectOperations.GetObjectVersionAndPropertiesOfMultipleObjects(batchSearchCriteria, true, false, false, true))
            {
                PropertyValue signerName = null;
                try
                {
                    signerName = result.Properties.GetProperty(signerNamePropertyID);
                }
                catch (Exception e)
                {
                    // A failed property read is rethrown with the recipient's object ID, keeping
                    // the original error as the inner exception.
                    throw new Exception("The document can't be sent for signing, because the name of the recipient (ID = " + result.ObjVer.ID.ToString() + ") is either not set or the alias for the name is incorrect.", e);
                }

                PropertyValue signerEmail = null;
                try
                {
                    signerEmail = result.Properties.GetProperty(signerEmailPropertyID);
                }
                catch (Exception e)
                {
                    throw new Exception("The document can't be sent for signing because the email of the recipient (ID = " + result.ObjVer.ID.ToString() + ") is either not set or the alias for the email is incorrect.", e);
                }

                PropertyValue signerCountryCode = null;
                try
                {
                    // Errors are ignored, so a missing country code or phone property leaves the
                    // value null; this only matters later when authentication is 3.
                    signerCountryCode = result.Properties.GetProperty(signerCountryCodePropertyID);
                }
                catch (Exception)
                {
                }
                PropertyValue signerPhoneNumber = null;
                try
                {
                    signerPhoneNumber = result.Properties.GetProperty(signerPhoneNumberPropertyID);
                }
                catch (Exception)
                {
                }

                // A value counts as missing if the property is absent, its typed value is NULL, or
                // it displays as an empty string.
                if (signerName == null || signerName.TypedValue.IsNULL() || signerName.TypedValue.DisplayValue == "")
                    throw new Exception("The document can't be sent for signing, because the name of the recipient (ID = " + result.ObjVer.ID.ToString() + ") is either not set or the alias for the name is incorrect.");
                if (signerEmail == null || signerEmail.TypedValue.IsNULL() || signerEmail.TypedValue.DisplayValue == "")
                    throw new Exception("The document can't be sent for signing, because the email of the recipient (ID = " + result.ObjVer.ID.ToString() + ") is either not set or the alias for the email is incorrect.");

                // Only authentication 3 requires country code and phone; any other value accepts
                // them missing.
                if (authentication == 3)
                {
                    if (signerCountryCode == null || signerCountryCode.TypedValue.IsNULL() || signerCountryCode.TypedValue.DisplayValue == "")
                        throw new Exception("The document can't be sent for signing, because the country code of the recipient (ID = " + result.ObjVer.ID.ToString() + ") is either not set or the alias for the country code is incorrect.");
                }

                if (authentication == 3)
                {
                    if (signerPhoneNumber == null || signerPhoneNumber.TypedValue.IsNULL() || signerPhoneNumber.TypedValue.DisplayValue == "")
                        throw new Exception("The document can't be sent for signing, because the phone number of the recipient (ID = " + result.ObjVer.ID.ToString() + ") is either not set or the alias for the phone number is incorrect.");
                }

                if (!ignoreRoutingOrder)
                {
                    // Routing order is shifted by one, so a routingOrder of 0 gives every signer
                    // in this group order 1.
                    Signers.Add(new MFAdobeSignSigner(signerName, signerEmail, role, authentication, signerCountryCode, signerPhoneNumber, routingOrder + 1, accessCode, additionalSignerPropertyID, result.ObjVer.ID));
                }
                else {
                    // Same name (exact unlocalized text) with the same email compared in
                    // lowercase, but from a different group property, is rejected. Example: group
                    // 1001 added a signer, then group 1002 lists the same name with the email
                    // differing only in case; the lowercased emails match and the group IDs
                    // differ, so this throws. Repeats within one group pass.
                    if (Signers.Where(s => s.Name == signerName.TypedValue.GetValueAsUnlocalizedText() && s.EmailLwr == signerEmail.TypedValue.GetValueAsUnlocalizedText().ToLower() && !(s.SignerGroupPropID == additionalSignerPropertyID)).Any())
                    {
                        // The debug setting decides whether the recipient's name and email appear
                        // in the message.
                        if (Config.AdvancedConf.AdobeSign_Write_Debug_Information)
                            throw new InformationalException("The document can't be sent for signing because a recipient (ID: " + result.ObjVer.ID + ") with same name (" + signerName.TypedValue.GetValueAsUnlocalizedText() + ") and email (" + signerEmail.TypedValue.GetValueAsUnlocalizedText() + ") exists in different recipients groups and routing is disabled.");
                        else
                            throw new InformationalException("The document can't be sent for signing because a recipient (ID: " + result.ObjVer.ID + ") with same name and email exists in different recipients groups and routing is disabled.");
                    }
                    // With routing ignored, every signer in every group gets order 1.
                    Signers.Add(new MFAdobeSignSigner(signerName, signerEmail, role, authentication, signerCountryCode, signerPhoneNumber, 1, accessCode, additionalSignerPropertyID, result.ObjVer.ID));
                }
            }
            // Counts the whole list, so an empty lookup only fails if no earlier call added
            // signers.
            if (Signers.Count == 0)
            {
                throw new InformationalException("At least one recipient must be defined in document metadata.");
            }
        }

        public List<IO.Swagger.model.agreements.ParticipantSetInfo> ToAdobeSignSigners(MFAdobeSignDocumentsOutgoing mfDocs, List<MFAdobeSignDocumentTags> docTags, List<string> unrestrictedDocIDsList, List<string> restrictedDocIDsList, List<int> allowedSignerGroupPropertyIDs, bool editing)
        {
            List<IO.Swagger.model.agreements.ParticipantSetInfo> ret = new List<IO.Swagger.model.agreements.ParticipantSetInfo>();
            // Select's index overload hands each signer its position in Signers; the other
            // arguments are passed through unchanged.
            Signers.Select((t, index) =>
                t.ToAdobeSignSigner(index, mfDocs, unrestrictedDocIDsList, restrictedDocIDsList, allowedSignerGroupPropertyIDs, editing)
                ).ToList().ForEach(ret.Add);
            return ret;
        }
    }

}
