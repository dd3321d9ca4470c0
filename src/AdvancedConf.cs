/*
 * Defines the advanced section of the vault application's configuration: a data contract whose
 * properties are serialized as data members and shown in the M-Files configuration editor through
 * the JsonConfEditor attributes. Every property initializer repeats its attribute's DefaultValue,
 * so an instance created with new and a fresh editor show the same settings. When changing a
 * default, update both places together.
 */
using MFiles.VAF.Configuration;
using System.Runtime.Serialization;


namespace AdobeSignVaultApp
{
    /// <summary>
    /// With DataContract, only members marked DataMember are serialized. A new setting therefore
    /// needs that attribute as well as an editor attribute to be stored.
    /// </summary>
    [DataContract]
    public class AdvancedConf
    {

        /// <summary>
        /// Both flags that open this class are off by default, so debug logging and GUID-based
        /// replication mapping must be turned on explicitly.
        /// </summary>
        [DataMember]
        [JsonConfEditor(DefaultValue = false, Label = "Write Debug Information", HelpText = "When this is set to \"Yes\", debug information is written to the Windows event log.")]
        public bool AdobeSign_Write_Debug_Information { get; set; } = false;

        [DataMember]
        [JsonConfEditor(DefaultValue = false, Label = "File GUID for Replication", HelpText = "When this is set to \"Yes\", file GUIDs are used to resolve vault replication ambiguities by mapping document GUIDs to document IDs.")]
        public bool AdobeSign_Use_File_GUID_For_Replication { get; set; } = false;

        /// <summary>
        /// The two message strings are plain text defaults. The editor's DefaultValue and the
        /// initializer must match character for character to stay consistent.
        /// </summary>
        [DataMember]
        [JsonConfEditor(DefaultValue = "Please sign this document", Label = "Default Email Message", HelpText = "The default email message to be sent to the recipients to request signature or other action.")]
        public string AdobeSign_Message_Default { get; set; } = "Please sign this document";

        [DataMember]
        [JsonConfEditor(DefaultValue = "The Adobe Acrobat Sign signing process has been canceled.", Label = "Default Cancel Message", HelpText = "The default email message to be sent to the recipients if the signing process is canceled.")]
        public string AdobeSign_Void_Signing_Message_Default { get; set; } = "The Adobe Acrobat Sign signing process has been canceled.";

        [DataMember]
        [JsonConfEditor(DefaultValue = true, Label = "Include Summary Document", HelpText = "When this is set to \"Yes\", the summary document received from Adobe Acrobat Sign is saved.")]
        public bool AdobeSign_Summary_Include { get; set; } = true;

        [DataMember]
        [JsonConfEditor(DefaultValue = "Summary", Label = "Default Summary Document Name", HelpText = "The default name of the summary document received from Adobe Acrobat Sign. Note that you can't send documents with this name for signing or other action.")]
        public string AdobeSign_Summary_Document_Name { get; set; } = "Summary";

        [DataMember]
        [JsonConfEditor(DefaultValue = true, Label = "Agreement Expiration Enabled", HelpText = "When this is set to \"Yes\", documents sent for signing or other action will expire after a defined number of days if they aren't completed or declined.")]
        public bool AdobeSign_Default_Agreement_Expire_Enabled { get; set; } = true;

        /// <summary>
        /// The setter itself accepts any int, so Min = 1 only limits values entered through the
        /// integer editor. Code that sets or deserializes this property directly is not held to
        /// that minimum. The default is 120.
        /// </summary>
        [DataMember]
        [JsonConfIntegerEditor(DefaultValue = 120, Min = 1, Label = "Agreement Expire After Days", HelpText = "Specifies the number of days after which documents sent for signing or other action will expire if they aren't completed or declined.")]
        public int AdobeSign_Agreement_Expire_After_days { get; set; } = 120;

        /// <summary>
        /// Defaults to true, like the summary, expiration and recipient-editing flags, so those
        /// features stay on unless an administrator turns them off.
        /// </summary>
        [DataMember]
        [JsonConfEditor(DefaultValue = true, Label = "Use Integration User Account for Sending", HelpText = "When this is set to \"Yes\" and when the document creator has no Adobe Acrobat Sign account, documents are sent for signing or other action with the Adobe Sign Integration user account.")]
        public bool AdobeSign_Use_Integration_Account { get; set; } = true;

        [DataMember]
        [JsonConfEditor(DefaultValue = true, Label = "Allow Editing Recipients in Adobe Acrobat Sign", HelpText = "When this is set to \"Yes\", recipients can be edited in Adobe Acrobat Sign when documents are sent for editing.")]
        public bool AdobeSign_Allow_Adding_Recipients { get; set; } = true;

    }
}
