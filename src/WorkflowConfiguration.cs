/*
 * Describes how a vault's workflow and properties map onto Adobe Acrobat Sign, as configuration
 * read through data contracts and edited in the VAF configuration editor. The top level identifies
 * one workflow, five of its states and five transitions; the Editing state and the transitions at
 * Order 9 to 11 are optional, the rest required. A list of recipient groups follows, each naming
 * the property definitions for its recipients, their names, e-mail addresses and phone data and
 * the lookups for pending, signed and declined signers, plus integer codes for role and
 * authentication method.
 */
using MFiles.VAF.Configuration;
using MFilesAPI;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace AdobeSignVaultApp
{
  /// <summary>
  /// Under DataContract only members marked DataMember are serialized, and their Order values fix
  /// the sequence in which they are written.
  /// </summary>
  [DataContract]
  public class WorkflowConfiguration
  {
    /// <summary>
    /// Required on MFWorkflow, MFState and MFStateTransition makes VAF report the configuration as
    /// invalid when the identifier is missing or does not resolve in the vault; IsRequired on
    /// JsonConfEditor marks the field in the editor.
    /// </summary>
    [MFWorkflow(Required = true)]
    [DataMember(Order = 1)]
    [JsonConfEditor(Label = "Workflow",
    IsRequired = true,
    HelpText = "The workflow that is used for sending documents to Adobe Acrobat Sign.")]
    public MFIdentifier MF_WF_AdobeSign { get; set; }

    [MFState(Required = true)]
    [DataMember(Order = 2)]
    [JsonConfEditor(Label = "Unsigned",
    IsRequired = true,
    HelpText = "The workflow state of a document that has not been sent to Adobe Acrobat Sign.")]
    public MFIdentifier MF_ST_AdobeSign_Unsigned { get; set; }

    /// <summary>
    /// Editing has Required = false and no IsRequired, like the three transitions at Order 9 to 11,
    /// so a configuration may leave all four empty.
    /// </summary>
    [MFState(Required = false)]
    [DataMember(Order = 3)]
    [JsonConfEditor(Label = "Editing",
    HelpText = "The workflow state of a document that is being edited in Adobe Acrobat Sign before it is sent for signing.")]
    public MFIdentifier MF_ST_AdobeSign_Editing { get; set; }

    [MFState(Required = true)]
    [DataMember(Order = 4)]
    [JsonConfEditor(Label = "Sent for Signing",
    IsRequired = true,
    HelpText = "The workflow state of a document that has been sent to Adobe Acrobat Sign for signing.")]
    public MFIdentifier MF_ST_AdobeSign_SentForSigning { get; set; }

    [MFState(Required = true)]
    [DataMember(Order = 5)]
    [JsonConfEditor(Label = "Signed",
    IsRequired = true,
    HelpText = "The workflow state of a document that has been signed by all recipients.")]
    public MFIdentifier MF_ST_AdobeSign_Signed { get; set; }

    [MFState(Required = true)]
    [DataMember(Order = 6)]
    [JsonConfEditor(Label = "Canceled",
    IsRequired = true,
    HelpText = "The workflow state of a document whose signing process has been canceled or declined.")]
    public MFIdentifier MF_ST_AdobeSign_Canceled { get; set; }

    [MFStateTransition(Required = true)]
    [DataMember(Order = 7)]
    [JsonConfEditor(Label = "Unsigned to Sent for Signing",
    IsRequired = true,
    HelpText = "The state transition that sends the document to Adobe Acrobat Sign for signing.")]
    public MFIdentifier MF_SC_AdobeSign_Unsigned_SentForSigning { get; set; }

    [MFStateTransition(Required = true)]
    [DataMember(Order = 8)]
    [JsonConfEditor(Label = "Sent for Signing to Canceled",
    IsRequired = true,
    HelpText = "The state transition that cancels the signing process in Adobe Acrobat Sign.")]
    public MFIdentifier MF_SC_AdobeSign_SentForSigning_CancelSigning { get; set; }

    [MFStateTransition(Required = false)]
    [DataMember(Order = 9)]
    [JsonConfEditor(Label = "Unsigned to Editing",
    HelpText = "The state transition that sends the document to Adobe Acrobat Sign for editing.")]
    public MFIdentifier MF_SC_AdobeSign_Unsigned_Editing { get; set; }

    [MFStateTransition(Required = false)]
    [DataMember(Order = 10)]
    [JsonConfEditor(Label = "Editing to Sent for Signing",
    HelpText = "The state transition that is used when the edited document has been sent for signing in Adobe Acrobat Sign.")]
    public MFIdentifier MF_SC_AdobeSign_Editing_SentForSigning { get; set; }

    [MFStateTransition(Required = false)]
    [DataMember(Order = 11)]
    [JsonConfEditor(Label = "Editing to Canceled",
    HelpText = "The state transition that cancels the document that is being edited in Adobe Acrobat Sign.")]
    public MFIdentifier MF_SC_AdobeSign_Editing_CancelSigning { get; set; }

    /// <summary>
    /// A newly constructed configuration starts with an empty list rather than null; each element
    /// describes one recipient group.
    /// </summary>
    [DataMember(Order = 12)]
    [JsonConfEditor(Label = "Recipients",
    HelpText = "The recipients groups of the document, in the routing order.")]
    public List<Recipients> signerGroupsList { get; set; } = new List<Recipients>();

    /// <summary>
    /// Each MFIdentifier in a group names a property definition of the vault, not a recipient
    /// value.
    /// </summary>
    [DataContract]
    public class Recipients
    {
      /// <summary>
      /// Both single- and multi-select lookup data types are accepted, so the chosen property may
      /// refer to one object or to several.
      /// </summary>
      [MFPropertyDef(Required = true,
      Datatypes = new[] { MFDataType.MFDatatypeMultiSelectLookup, MFDataType.MFDatatypeLookup })]
      [DataMember(Order = 1)]
      [JsonConfEditor(Label = "Recipients",
      IsRequired = true,
      HelpText = "Property for the recipients of this group.")]
      public MFIdentifier signerGroupAlias { get; set; }

      /// <summary>
      /// Datatypes limits the accepted property definitions to text properties, as it does for
      /// emailAlias and the two phone fields.
      /// </summary>
      [MFPropertyDef(Required = true,
      Datatypes = new[] { MFDataType.MFDatatypeText })]
      [DataMember(Order = 2)]
      [JsonConfEditor(Label = "Name",
      IsRequired = true,
      HelpText = "Property for the name of a recipient.")]
      public MFIdentifier nameAlias { get; set; }

      [MFPropertyDef(Required = true,
      Datatypes = new[] { MFDataType.MFDatatypeText })]
      [DataMember(Order = 3)]
      [JsonConfEditor(Label = "Email",
      IsRequired = true,
      HelpText = "Property for the email address of a recipient.")]
      public MFIdentifier emailAlias { get; set; }

      /// <summary>
      /// AllowEmpty with Required = false lets this field and phoneNumberAlias stay unset; the help
      /// text ties them to authentication method 3 (Phone) in signerAuthentication.
      /// </summary>
      [MFPropertyDef(Required = false,
      AllowEmpty = true,
      Datatypes = new[] { MFDataType.MFDatatypeText })]
      [DataMember(Order = 4)]
      [JsonConfEditor(Label = "Country Code",
      HelpText = "Property for the country code of a recipient's phone number. This is needed for the \"Phone\" authentication method.")]
      public MFIdentifier countryCodeAlias { get; set; }

      [MFPropertyDef(Required = false,
      AllowEmpty = true,
      Datatypes = new[] { MFDataType.MFDatatypeText })]
      [DataMember(Order = 5)]
      [JsonConfEditor(Label = "Phone Number",
      HelpText = "Property for the phone number of a recipient. This is needed for the \"Phone\" authentication method.")]
      public MFIdentifier phoneNumberAlias { get; set; }

      /// <summary>
      /// Unlike signerGroupAlias, the pending, signed and declined properties accept only
      /// multi-select lookups, and each may stay unset.
      /// </summary>
      [MFPropertyDef(Required = false,
      AllowEmpty = true,
      Datatypes = new[] { MFDataType.MFDatatypeMultiSelectLookup })]
      [DataMember(Order = 6)]
      [JsonConfEditor(Label = "Waiting for Signers",
      HelpText = "Property for the recipients of this group who have not yet signed the document.")]
      public MFIdentifier pendingSignersAlias { get; set; }

      [MFPropertyDef(Required = false,
      AllowEmpty = true,
      Datatypes = new[] { MFDataType.MFDatatypeMultiSelectLookup })]
      [DataMember(Order = 7)]
      [JsonConfEditor(Label = "Signed by Signers",
      HelpText = "Property for the recipients of this group who have signed the document.")]
      public MFIdentifier signedSignersAlias { get; set; }

      [MFPropertyDef(Required = false,
      AllowEmpty = true,
      Datatypes = new[] { MFDataType.MFDatatypeMultiSelectLookup })]
      [DataMember(Order = 8)]
      [JsonConfEditor(Label = "Declined by Signers",
      HelpText = "Property for the recipients of this group who have declined to sign the document.")]
      public MFIdentifier declinedSignersAlias { get; set; }

      /// <summary>
      /// A newly constructed group gets settings with role 1, authentication method 1 and
      /// restricted files hidden.
      /// </summary>
      [DataMember(Order = 9)]
      [JsonConfEditor(Label = "Recipient Settings",
      HelpText = "The role, the authentication method and the visibility of restricted files for the recipients of this group.")]
      public RecipientProperties propertyList { get; set; } = new RecipientProperties();
    }

    [DataContract]
    public class RecipientProperties
    {
      /// <summary>
      /// The editor sets only a lower bound of 1. Codes 1 to 10 line up in order with
      /// ParticipantSetInfo.RoleEnum, SIGNER = 1 through DELEGATETOFORMFILLER = 10; for example 3
      /// matches ACCEPTER, which is written to JSON as ACCEPTOR.
      /// </summary>
      [DataMember(Order = 1)]
      [JsonConfIntegerEditor(DefaultValue = 1, Min = 1, Label = "Role",
      HelpText = "The role of the recipients in Adobe Acrobat Sign (1 = Signer, 2 = Approver, 3 = Acceptor, 4 = Certified recipient, 5 = Form filler, 6 = Delegate to signer, 7 = Delegate to approver, 8 = Delegate to acceptor, 9 = Delegate to certified recipient, 10 = Delegate to form filler).")]
      public int signerRole { get; set; } = 1;

      /// <summary>
      /// The codes line up with ParticipantSecurityOption.AuthenticationMethodEnum: 1 NONE, 2
      /// PASSWORD, 3 PHONE; a group set to 3 is the case that needs countryCodeAlias and
      /// phoneNumberAlias.
      /// </summary>
      [DataMember(Order = 2)]
      [JsonConfIntegerEditor(DefaultValue = 1, Min = 1, Label = "Authentication Method",
      HelpText = "The authentication method of the recipients (1 = None, 2 = Password, 3 = Phone).")]
      public int signerAuthentication { get; set; } = 1;

      /// <summary>
      /// False in both the editor default and the initializer, so restricted files stay hidden from
      /// a group unless this is switched on.
      /// </summary>
      [DataMember(Order = 3)]
      [JsonConfEditor(DefaultValue = false, Label = "Show Restricted Files",
      HelpText = "When this is set to \"Yes\", the recipients of this group can see the files that are set to be restricted.")]
      public bool showRestrictedDocuments { get; set; } = false;
    }
  }
}
