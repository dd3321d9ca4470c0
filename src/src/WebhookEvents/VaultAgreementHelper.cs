/*
 * Locates an agreement object in an M-Files vault by its agreement ID property, reads its sender
 * and status, and writes the state of an Adobe Sign agreement back onto that object.
 * UploadToMFiles has two modes. In the normal mode it refuses objects already checked out, checks
 * the object out, uploads the incoming documents, writes every changed property in one
 * SetProperties call, and checks the object in again. In the before-checkin mode it only replaces
 * the files of the given version. Signer tracking reads per-object dictionaries held on the vault
 * application, keyed by object ID, and a per-workflow property mapping. If anything fails after
 * the refusal check, the method undoes its own checkout and rethrows a wrapped exception.
 */
using IO.Swagger.Api;
using MFiles.VAF.Common;
using MFiles.VAF.Configuration.Logging;
using MFilesAPI;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AdobeSignVaultApp.src.WebhookEvents
{
	class VaultAgreementHelper
	{

		private ILogger Logger { get; } = LogManager.GetLogger(typeof(VaultAgreementHelper));


        /// <summary>
        /// Returns the object only when exactly one non-deleted object has the given text value in
        /// agreementIdProperty. Zero or several matches log a warning and return null, so callers
        /// must handle null. The catch rethrows unchanged, so search errors reach the caller.
        /// </summary>
        public static ObjectVersionAndProperties GetAgreementFromVault(string agreementId, int agreementIdProperty, Vault vault)
		{

			ObjectVersionAndProperties objVerProps = null;

			try
			{

				SearchConditions searchConditions = new SearchConditions();

				// Index -1 appends each condition; the two conditions are combined, so deleted
				// objects with a matching ID are ignored.
				searchConditions.Add(-1, SearchConditionsUtility.TextProperty(agreementIdProperty, agreementId));
				searchConditions.Add(-1, SearchConditionsUtility.NotDeleted);

				ObjectSearchResults result = vault.ObjectSearchOperations.SearchForObjectsByConditions(searchConditions, MFSearchFlags.MFSearchFlagDisableRelevancyRanking, false);

				// The search hits are turned into ObjVers and reloaded with their properties,
				// because search results alone do not carry the property values the other helpers
				// read.
				if (result.Count == 1)
				{

					ObjVers objVers = result.GetAsObjectVersions().GetAsObjVers();

					ObjectVersionAndPropertiesOfMultipleObjects objVersProps = vault.ObjectOperations.GetObjectVersionAndPropertiesOfMultipleObjects(objVers, true, false, false, true);

					if (objVersProps.Count == 1)
					{

						// M-Files collections are 1-based, so index 1 is the single element
						// checked for above.
						objVerProps = objVersProps[1];

					}

				}
				else if (result.Count == 0)
				{
					LogManager.GetLogger(typeof(VaultAgreementHelper))?.Log(
						MFiles.VAF.Configuration.Logging.LogLevel.Warn,
						$"Couldn't find an object version with the agreement ID \"{agreementId}\" in the vault \"{vault.Name}\"."
					);
				}
				else
				{
					LogManager.GetLogger(typeof(VaultAgreementHelper))?.Log(
						MFiles.VAF.Configuration.Logging.LogLevel.Warn,
						$"Found multiple object versions with the agreement ID \"{agreementId}\" in the vault \"{vault.Name}\"."
					);
				}

			}
			catch (Exception)
			{
				throw;
			}

			return objVerProps;
		}

		public static String GetAgreementSender(ObjectVersionAndProperties objVerProps, int senderProperty)
		{
			// Delegates entirely to AdobeAuthorization; senderProperty is passed through
			// unchanged.
			return AdobeAuthorization.GetEmailFromProperty(objVerProps, senderProperty);
		}

		public static String GetAgreementStatus(ObjectVersionAndProperties objVerProps, VaultApplication vaultApplication)
		{
			PropertyValue propertyValue = null;

			// The null-conditional chain leaves propertyValue null when objVerProps or its
			// Properties is null, or when the object lacks the configured status property; all
			// three cases return null below.
			objVerProps?.Properties?.TryGetProperty(vaultApplication.CurrentConfiguration().MF_PD_AdobeSign_Status, out propertyValue);

			if (propertyValue == null)
			{
				return null;
			};

			return propertyValue.Value.GetValueAsText();
		}

		/// <summary>
		/// bool flags: updateAgreementUrl adds the view URL property, allowUpdateFinalStatus lets a
		/// completed status and the Signed workflow state be written, and trackSignerStatus enables
		/// the signer lookup and timestamp updates. When isBeforeCheckinChanges is true, the method
		/// assumes it runs inside an event handler for that version and touches files only.
		/// </summary>
		public static void UploadToMFiles(VaultApplication vaultApplication, Vault vault, MFAdobeSignDocumentsIncoming mfDocs, Helper.MFilesAgreement mfilesAgreement, ObjectVersionAndProperties objectVersionAndProperties, bool updateAgreementUrl, bool allowUpdateFinalStatus, AgreementsApi apiInstanceAgreements, string authorization, bool isBeforeCheckinChanges = false, bool trackSignerStatus = true)
		{
			// A missing object, as returned by GetAgreementFromVault on zero or multiple matches,
			// is silently ignored.
			if (objectVersionAndProperties == null)
			{
				return;
			}

			Configuration config = vaultApplication.CurrentConfiguration();

			ObjVer objVer = objectVersionAndProperties.ObjVer;

			if (!isBeforeCheckinChanges)
			{
				// An object checked out by anyone is not touched. The method logs the title and
				// user name only in debug mode, then throws so the caller sees a failure and can
				// retry. This throw is outside the try, so no undo-checkout is attempted on
				// someone else's checkout.
				if (vault.ObjectOperations.IsObjectCheckedOut(objectVersionAndProperties.ObjVer.ObjID))
				{
					if (AdobeSignVaultApp.Helper.Debug)
					{
						string messageText = "The document \""
												+ objectVersionAndProperties.Properties.GetProperty((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefNameOrTitle).TypedValue.DisplayValue
												+ "\""
												+ string.Format(" (ID {0}) can't be uploaded right now because it's checked out by ", objectVersionAndProperties.ObjVer.ID)
												+ "the user "
												+ objectVersionAndProperties.VersionData.CheckedOutToUserName
												+ ". Uploading will be retried later.";
						LogManager.GetLogger(typeof(VaultAgreementHelper))?.Log(
							MFiles.VAF.Configuration.Logging.LogLevel.Warn,
							$"{messageText}"
						);
					}
					else
					{
						string messageText = string.Format("The document with the ID {0} can't be uploaded right now because it's checked out by another user. Uploading will be retried later.", objectVersionAndProperties.ObjVer.ID);
						LogManager.GetLogger(typeof(VaultAgreementHelper))?.Log(
						MFiles.VAF.Configuration.Logging.LogLevel.Warn,
						$"{messageText}"
						);
					}
					throw new Exception(string.Format("The document with ID '{0}') ", objectVersionAndProperties.ObjVer.ID) + "can't be uploaded right now because it's checked out by the user. Uploading will be retried later.");
				}
			}
			try
			{

				if (!isBeforeCheckinChanges)
				{
					// CheckOut returns a new version; objVer is switched to it so the later
					// SetProperties and CheckIn act on the checked-out version, not the one passed
					// in.
					ObjectVersion objVerCheckedOut = vault.ObjectOperations.CheckOut(objectVersionAndProperties.ObjVer.ObjID);

					objVer = objVerCheckedOut.ObjVer;

					if (mfDocs != null)
					{
						mfDocs.UploadToMFiles(vault, objVerCheckedOut.ObjVer, vault.ObjectFileOperations.GetFiles(objVerCheckedOut.ObjVer), config);
					}
				}
				else
				{
					// If the file is being updated before a check in operation finalizes, we need to upload the files using the C# API in a special way.
					// Please see here for documentation:
					// https://developer.m-files.com/APIs/C-Sharp-API/2023-4-crossupdate/M-Files_C-Sharp_API_documentation.htm#Files_ChangesToBeMade.htm

					ObjectFiles objectFiles = vault.ObjectFileOperations.GetFilesForModificationInEventHandler(objectVersionAndProperties.ObjVer);

					// In this mode the files come from GetFilesForModificationInEventHandler on
					// the passed version and no checkout happens, so objVer stays the original
					// version.
					if (mfDocs != null)
					{
						mfDocs.UploadToMFiles(vault, objectVersionAndProperties.ObjVer, objectFiles, config);
					}

					objVer = objectVersionAndProperties.ObjVer;
				}

				if (!isBeforeCheckinChanges)
				{
					PropertyValues newProperties = new PropertyValues();

					// Running position for newProperties.Add; each added property takes the next
					// number.
					int i = 1;
					if (mfDocs != null)
					{
						// When incoming documents are given, their agreement event overrides the
						// one on mfilesAgreement, so every property written below reflects that
						// event.
						mfilesAgreement.AgreementEvent = mfDocs.Agreement.AgreementEvent;
					}


					// Update the agreement ID of the document
					PropertyValue pVAgreementID = new PropertyValue();
					pVAgreementID.PropertyDef = config.MF_PD_AdobeSign_Agreement.ID;
					pVAgreementID.TypedValue.Value = mfilesAgreement.AgreementEvent.agreement.id;
					newProperties.Add(i++, pVAgreementID);

					// Update the timestamp of the last change
					PropertyValue pVLatestChange = new PropertyValue();
					pVLatestChange.PropertyDef = config.MF_PD_AdobeSign_LatestChange.ID;
					// From Adobe Sign API docs:
					// Date timestamp in ISO-8601 format(Date Format: "MM/DD/YYYY hh:mm: ss", UTC timezone).
					var timestamp = DateTime.Parse(mfilesAgreement.AgreementEvent.agreement.createdDate);
					pVLatestChange.TypedValue.Value = timestamp;
					newProperties.Add(i++, pVLatestChange);

				// Equivalent to "not completed, or final updates allowed": a completed status is
				// written only when allowUpdateFinalStatus is true, any other status always.
				if (!MFAdobeSign.Completed(mfilesAgreement.AgreementEvent.agreement.status) || (MFAdobeSign.Completed(mfilesAgreement.AgreementEvent.agreement.status) && allowUpdateFinalStatus))
					{
						// Update the agreement status
						PropertyValue pVStatus = new PropertyValue();
						pVStatus.PropertyDef = config.MF_PD_AdobeSign_Status.ID;
						pVStatus.TypedValue.Value = mfilesAgreement.AgreementEvent.agreement.status;
						newProperties.Add(i++, pVStatus);
					}

					if (updateAgreementUrl == true)
					{
						PropertyValue pVViewUrl = new PropertyValue();
						pVViewUrl.PropertyDef = config.MF_PD_AdobeSign_AgreementURL.ID;
						// The URL requests the SIGNING view when the status text equals SIGNED and
						// the DOCUMENTS view for every other status.
						pVViewUrl.TypedValue.SetValue(MFDataType.MFDatatypeMultiLineText,
							vaultApplication.MFAdobeSign.GetAgreementUrl(
								mfilesAgreement.AgreementEvent.agreement.id,
								mfilesAgreement.AgreementEvent.agreement.status == IO.Swagger.model.agreements.AgreementInfo.StatusEnum.SIGNED.ToString() ?
											IO.Swagger.model.agreements.AgreementViewInfo.NameEnum.SIGNING : IO.Swagger.model.agreements.AgreementViewInfo.NameEnum.DOCUMENTS,
								mfilesAgreement.XApiUser,
								null,
								"")
						);
						newProperties.Add(i++, pVViewUrl);
					}

				// Track signing process
				if (trackSignerStatus)
				{
					// Get the latest signed events from all signees
					PropertyValue pvSignerSigned = null;
					PropertyValue pvSignerDeclined = null;
					PropertyValue pvPendingSigners = null;
					// Keyed by a number that indexes trackSigningProcessProperties; each tuple
					// holds a signer lookup item ID, a timestamp and a signer status string.
					Dictionary<int, List<Tuple<int, DateTime, string>>> newSignersSignedInfo = new Dictionary<int, List<Tuple<int, DateTime, string>>>();
					List<Tuple<string, DateTime, string>> newAddedSignersSignedInfo = new List<Tuple<string, DateTime, string>>();
					IO.Swagger.model.agreements.AgreementEventList agreementEvents = null;

					try
					{
						// A failure here only logs a warning, so the remaining property updates
						// still run.
						vaultApplication.MFAdobeSign.signerSigningStatus(apiInstanceAgreements, authorization, ref agreementEvents, mfilesAgreement);
					}
					catch (Exception ex)
					{
						LogManager.GetLogger(typeof(VaultAgreementHelper))?.Log(
						MFiles.VAF.Configuration.Logging.LogLevel.Warn,
						$"Updating the signer status changes failed: \n\n {ex}"
						);
					}

					// Both dictionaries are looked up by object ID, not version, and stay empty
					// when the object has no entry.
					if (vaultApplication.allNewSignersSignedObjectsInfo.ContainsKey(objectVersionAndProperties.ObjVer.ID))
					{
						newSignersSignedInfo = vaultApplication.allNewSignersSignedObjectsInfo[objectVersionAndProperties.ObjVer.ID];
					}

					if (vaultApplication.allNewAddedSignersSignedInfo.ContainsKey(objectVersionAndProperties.ObjVer.ID))
					{
						newAddedSignersSignedInfo = vaultApplication.allNewAddedSignersSignedInfo[objectVersionAndProperties.ObjVer.ID];
					}

					// The object's workflow selects which pending, signed and declined properties
					// apply; an unknown workflow yields an empty mapping.
					int workflowId = objectVersionAndProperties.Vault.ObjectPropertyOperations.GetWorkflowState(objectVersionAndProperties.ObjVer).Workflow.Value.GetLookupID();

					Dictionary<int, int[]> trackSigningProcessProperties = vaultApplication.trackSigningProcessPropertiesDict.ContainsKey(workflowId) ? vaultApplication.trackSigningProcessPropertiesDict[workflowId] : new Dictionary<int, int[]>();

					if (newSignersSignedInfo.Count != 0 || newAddedSignersSignedInfo.Count != 0)
					{
						// Write the timestamps on a human-readable montage
						System.Text.StringBuilder tSMontage = new System.Text.StringBuilder(AdobeSignVaultApp.Helper.GetValue(objectVersionAndProperties.Properties, config.AdvancedPropConf.MF_PD_AdobeSign_Signing_Timestamp_Details, ""));
						// The comparer never returns 0, so entries with equal timestamps are both
						// kept rather than rejected as duplicate keys. Two signers at 10:00 give
						// two lines, in ascending time order.
						SortedList<DateTime, string> timeStampMontageList = new SortedList<DateTime, string>(Comparer<DateTime>.Create((a, b) => a <= b ? -1 : 1)); // keeps signers with the same timestamp
						foreach (var signeesLookup in newSignersSignedInfo)
						{
							// For key -1 the three property values keep whatever the previous
							// entry set, or stay null if no earlier entry set them.
							if (signeesLookup.Key != -1)
							{
								// Mapping array layout used here: index 1 is the signed property,
								// index 0 the pending property, index 2 the declined property.
								pvSignerSigned = objectVersionAndProperties.Properties.SearchForPropertyEx(trackSigningProcessProperties[signeesLookup.Key][1], true);
								pvPendingSigners = objectVersionAndProperties.Properties.SearchForPropertyEx(trackSigningProcessProperties[signeesLookup.Key][0], true);
								pvSignerDeclined = new PropertyValue();
								pvSignerDeclined.PropertyDef = trackSigningProcessProperties[signeesLookup.Key][2];
							}

							Lookups signedLookups = new Lookups();
							Lookups pendingLookups = new Lookups();
							Lookups previousPendingLookups = new Lookups();
							if (pvSignerSigned != null && pvPendingSigners != null)
							{
								signedLookups = pvSignerSigned.TypedValue.GetValueAsLookups();
								pendingLookups = pvPendingSigners.TypedValue.GetValueAsLookups();
								// The loop iterates this collection instead of pendingLookups,
								// because pendingLookups has items removed inside the loop.
								previousPendingLookups = pvPendingSigners.TypedValue.GetValueAsLookups();
							}
							Lookups declinedLookups = new Lookups();
							foreach (Lookup signerPendingLookup in previousPendingLookups)
							{
								// Only signers still pending on the object and present in the new
								// info are moved. A signer completed by status goes to signed, a
								// failed one goes to declined, and either way the signer leaves
								// pending and gets a timestamp line.
								if (signeesLookup.Value.Any(m => m.Item1 == signerPendingLookup.Item))
								{
									if (MFAdobeSign.CompletedBySigner(signeesLookup.Value.Find(m => m.Item1 == signerPendingLookup.Item).Item3))
									{
										// The index check keeps a signer from appearing twice in
										// the signed list when it was already there.
										if (signedLookups.GetLookupIndexByItem(signerPendingLookup.Item) == -1)
										{
											signedLookups.Add(-1, signerPendingLookup);
										}
										pendingLookups.Remove(pendingLookups.GetLookupIndexByItem(signerPendingLookup.Item));
										DateTime timeST = signeesLookup.Value.Find(m => m.Item1 == signerPendingLookup.Item).Item2.ToUniversalTime();
										// Each line reads "DisplayName: time UTC" followed by a
										// newline; the time is converted to UTC first.
										timeStampMontageList.Add(timeST, signerPendingLookup.DisplayValue + ": " + timeST.ToString() + " UTC\n");

									}
									else if (MFAdobeSign.FailedBySigner(signeesLookup.Value.Find(m => m.Item1 == signerPendingLookup.Item).Item3))
									{
										if (declinedLookups.GetLookupIndexByItem(signerPendingLookup.Item) == -1)
										{
											declinedLookups.Add(-1, signerPendingLookup);
										}
										pendingLookups.Remove(pendingLookups.GetLookupIndexByItem(signerPendingLookup.Item));
										DateTime timeST = signeesLookup.Value.Find(m => m.Item1 == signerPendingLookup.Item).Item2.ToUniversalTime();
										timeStampMontageList.Add(timeST, signerPendingLookup.DisplayValue + ": " + timeST.ToString() + " UTC\n");
									}
								}
							}
							if (pvSignerSigned != null && pvPendingSigners != null)
							{
								// Signed and pending are written back together only when both
								// properties were found, which keeps the two lists consistent.
								pvSignerSigned.TypedValue.SetValueToMultiSelectLookup(signedLookups);
								pvPendingSigners.TypedValue.SetValueToMultiSelectLookup(pendingLookups);
								newProperties.Add(i++, pvSignerSigned);
								newProperties.Add(i++, pvPendingSigners);
							}
							// The declined property is added only when at least one signer
							// declined in this pass.
							if (pvSignerDeclined != null && declinedLookups.Count > 0)
							{
								pvSignerDeclined.TypedValue.SetValueToMultiSelectLookup(declinedLookups);
								newProperties.Add(i++, pvSignerDeclined);
							}
						}
						// Added signers contribute timestamp lines only; they are not added to any
						// lookup property.
						foreach (Tuple<string, DateTime, string> addedSigner in newAddedSignersSignedInfo)
						{
							DateTime timeST = addedSigner.Item2.ToUniversalTime();
							timeStampMontageList.Add(timeST, addedSigner.Item1 + ": " + timeST.ToString() + " UTC\n");
						}
						foreach (var timestampEntry in timeStampMontageList)
						{
							tSMontage.Append(timestampEntry.Value);
						}
						// Written only when the timestamp details property is configured and the
						// montage is non-empty.
						if (AdobeSignVaultApp.Helper.CheckPropertyValue(config.AdvancedPropConf.MF_PD_AdobeSign_Signing_Timestamp_Details) && tSMontage.ToString() != "")
						{
							PropertyValue pvSignTimeStamps = new PropertyValue();
							pvSignTimeStamps.PropertyDef = config.AdvancedPropConf.MF_PD_AdobeSign_Signing_Timestamp_Details.ID;
							pvSignTimeStamps.TypedValue.SetValue(MFDataType.MFDatatypeMultiLineText, tSMontage.ToString());
							newProperties.Add(i++, pvSignTimeStamps);
						}
					}
				}

					// Update the status on the Workflow State
					int wfID = vault.ObjectPropertyOperations.GetWorkflowState(objVer).Workflow.TypedValue.GetLookupID();
					// State IDs default to workflow configuration index 0. If the object's
					// workflow differs, the loop finds its position in allWorkflowIDs and uses the
					// configuration at that same index. Index i of allWorkflowIDs therefore has to
					// match index i of AdobeSign_Workflow_Conf; with no match the index 0 states
					// remain.
					int wfSentForSigningStateId = config.AdobeSign_Workflow_Conf[0].MF_ST_AdobeSign_SentForSigning.ID;
					int wfSignedStateId = config.AdobeSign_Workflow_Conf[0].MF_ST_AdobeSign_Signed.ID;
					int wfUnsignedStateId = config.AdobeSign_Workflow_Conf[0].MF_ST_AdobeSign_Unsigned.ID;
					int wfCanceledStateId = config.AdobeSign_Workflow_Conf[0].MF_ST_AdobeSign_Canceled.ID;

					if (wfID != config.AdobeSign_Workflow_Conf[0].MF_WF_AdobeSign.ID)
					{
						for (int workflowIndex = 1; workflowIndex < vaultApplication.allWorkflowIDs.Count; workflowIndex++)
						{
							if (wfID == vaultApplication.allWorkflowIDs[workflowIndex])
							{
								wfSentForSigningStateId = config.AdobeSign_Workflow_Conf[workflowIndex].MF_ST_AdobeSign_SentForSigning.ID;
								wfSignedStateId = config.AdobeSign_Workflow_Conf[workflowIndex].MF_ST_AdobeSign_Signed.ID;
								wfUnsignedStateId = config.AdobeSign_Workflow_Conf[workflowIndex].MF_ST_AdobeSign_Unsigned.ID;
								wfCanceledStateId = config.AdobeSign_Workflow_Conf[workflowIndex].MF_ST_AdobeSign_Canceled.ID;
								break;
							}
						}
					}

					PropertyValue wfPVNewState = new PropertyValue();
					Lookup wfNewState = new Lookup();

				// Sent statuses move to SentForSigning. Completed statuses move to Signed only
				// when final updates are allowed. Failed statuses move to Canceled or Unsigned.
				// Any other status leaves the workflow state unchanged.
				if (MFAdobeSign.Sent(mfilesAgreement.AgreementEvent.agreement.status))
					{
						wfNewState.Item = wfSentForSigningStateId;
						wfPVNewState.PropertyDef = (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefWorkflowState;
						wfPVNewState.TypedValue.Value = wfNewState;
						newProperties.Add(i++, wfPVNewState);
					}
				else if (MFAdobeSign.Completed(mfilesAgreement.AgreementEvent.agreement.status))
					{
						if (allowUpdateFinalStatus)
						{
							wfNewState.Item = wfSignedStateId;
							wfPVNewState.PropertyDef = (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefWorkflowState;
							wfPVNewState.TypedValue.Value = wfNewState;
							newProperties.Add(i++, wfPVNewState);
						}
					}
				else if (MFAdobeSign.Failed(mfilesAgreement.AgreementEvent.agreement.status))
					{
						if (isBeforeCheckinChanges || MFAdobeSign.Canceled(mfilesAgreement, vaultApplication))
						{
							wfNewState.Item = wfCanceledStateId;
							wfPVNewState.PropertyDef = (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefWorkflowState;
							wfPVNewState.TypedValue.Value = wfNewState;
							newProperties.Add(i++, wfPVNewState);
						}
						else
						{
							wfNewState.Item = wfUnsignedStateId;
							wfPVNewState.PropertyDef = (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefWorkflowState;
							wfPVNewState.TypedValue.Value = wfNewState;
							newProperties.Add(i++, wfPVNewState);
						}
					}

					// Write response message from Adobe Sign if it exists
					if (AdobeSignVaultApp.Helper.CheckPropertyValue(config.AdvancedPropConf.MF_PD_AdobeSign_Response) && !string.IsNullOrEmpty(mfilesAgreement.AgreementEvent.agreement.message))
					{
						// The Adobe Sign message is stored only when the response property is
						// configured and the message is non-empty.
						PropertyValue pvResponseMessage = new PropertyValue();
						pvResponseMessage.PropertyDef = config.AdvancedPropConf.MF_PD_AdobeSign_Response.ID;
						pvResponseMessage.TypedValue.Value = mfilesAgreement.AgreementEvent.agreement.message;
						newProperties.Add(i++, pvResponseMessage);
					}


					// All collected properties go into one SetProperties call on the checked-out
					// version, so they appear together in a single new version after check-in.
					vault.ObjectPropertyOperations.SetProperties(
						objVer,
						newProperties
					);

				}

				if (!isBeforeCheckinChanges)
				{
					// Check-in happens only in the normal mode; in the before-checkin mode the
					// surrounding check-in operation completes the change.
					vault.ObjectOperations.CheckIn(objVer);
				}

			}
			catch (Exception ex)
			{
				// The failure may occur after this method's own checkout, so that checkout is
				// undone to avoid leaving the object locked; the before-checkin mode never checked
				// out and skips this.
				if (!isBeforeCheckinChanges && vault.ObjectOperations.IsObjectCheckedOut(objectVersionAndProperties.ObjVer.ObjID))
				{
					vault.ObjectOperations.UndoCheckout(objVer);
				}
				// The rethrown message includes the object title only when debug information is
				// enabled, otherwise just the ID. The original exception is kept as the inner
				// exception in both cases.
				if (config.AdvancedConf.AdobeSign_Write_Debug_Information)
				{
					throw new Exception(string.Format("An error occurred while uploading the following document:\n\nName: {0}\nID: {1}\n\nError description:\n\n{2}", objectVersionAndProperties.Properties.GetProperty((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefNameOrTitle).TypedValue.DisplayValue, objectVersionAndProperties.ObjVer.ID, ex.ToString()), ex);
				}
				else
				{
					throw new Exception(String.Format("An error occurred while uploading the following document:\n\nID: {0}\n\nError description:\n\n{1}", objectVersionAndProperties.ObjVer.ID, ex.ToString()), ex);
				}
			}
		}
	}
}
