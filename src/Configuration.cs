/*
 * Vault application settings are declared as data contracts, and the configuration editor renders
 * them from the attributes on each member. MFPropertyDef ties an MFIdentifier to a vault property
 * definition and limits which datatypes can be picked. JsonConfEditor supplies the label, help
 * text, default and visibility. Security limits who may view or change a setting. Configuration is
 * the root object. It holds the Adobe-related property bindings and nests the OEM, webhook, OAuth,
 * workflow and advanced sections, with DataMember Order fixing their sequence.
 * AdvancedPropertyConf groups optional document-level property bindings under it.
 */
using MFiles.VAF.Configuration;
using MFiles.VAF.Extensions.Configuration;
using MFilesAPI;
using System.Runtime.Serialization;
using System.Collections.Generic;

namespace AdobeSignVaultApp
{
  /// <summary>
  /// Every binding here is optional: Required is false and AllowEmpty is true, so an administrator
  /// may leave any of them unset. Its DataMember attributes give no Order, unlike the root class.
  /// </summary>
  [DataContract]
  public class AdvancedPropertyConf
  {
    /// <summary>
    /// Only boolean properties can be chosen, matching the Yes/No meaning given in the help text.
    /// </summary>
    [MFPropertyDef(
       Required = false,
       AllowEmpty = true,
       Datatypes = new[] { MFDataType.MFDatatypeBoolean })]
    [DataMember]
    [JsonConfEditor(Label = "Disable Adobe Acrobat Sign Routing",
    HelpText = "When this is set to \"Yes\", " +
    "the document is sent to all recipients " +
    "simultaneously despite their recipients group.")]
    public MFIdentifier MF_PD_AdobeSign_DisableAdobeSignRouting { get; set; }

    /// <summary>
    /// This must be a multi-line text property. Per its help text, it is consulted only when file
    /// GUID replication is enabled.
    /// </summary>
    [MFPropertyDef(
       Required = false,
       AllowEmpty = true,
       Datatypes = new[] { MFDataType.MFDatatypeMultiLineText })]
    [DataMember]
    [JsonConfEditor(Label = "File ID Mapping",
    HelpText = "Multi-line text property for mapping file GUIDs " +
    "to IDs. This is only used if the \"File GUID for Replication\" " +
    "setting is set to \"Yes\".")]
    public MFIdentifier MF_PD_AdobeSign_FilesIDMapping { get; set; }

    /// <summary>
    /// This is a single-line text property. Per its help text, its value takes precedence over the
    /// default email message in AdvancedConf.
    /// </summary>
    [MFPropertyDef(
       Required = false,
       AllowEmpty = true,
       Datatypes = new[] { MFDataType.MFDatatypeText })]
    [DataMember]
    [JsonConfEditor(Label = "Email Message",
    HelpText = "The email message to be sent to the recipients of the " +
    "document to request signature or other action. This property " +
    "overrides the \"Default Email Message\" setting under the " +
    "Advanced Configurations.")]
    public MFIdentifier MF_PD_AdobeSign_Message { get; set; }

    /// <summary>
    /// This is single-line text, unlike the multi-line cancel message below.
    /// </summary>
    [MFPropertyDef(
       Required = false,
       AllowEmpty = true,
       Datatypes = new[] { MFDataType.MFDatatypeText })]
    [DataMember]
    [JsonConfEditor(Label = "Email Response Message",
    HelpText = "The email response message received from the recipients of the document.")]
    public MFIdentifier MF_PD_AdobeSign_Response { get; set; }

    /// <summary>
    /// This is a multi-line text property. Per its help text, its value overrides the default
    /// cancel message in AdvancedConf.
    /// </summary>
    [MFPropertyDef(
       Required = false,
       AllowEmpty = true,
       Datatypes = new[] { MFDataType.MFDatatypeMultiLineText })]
    [DataMember]
    [JsonConfEditor(Label = "Cancel Message",
    HelpText = "The email message to be sent to the recipients of the " +
    "document as a reason for canceling the signing process. This property " +
    "overrides the \"Default Cancel Message\" setting under the " +
    "Advanced Configurations.")]
    public MFIdentifier MF_PD_AdobeSign_Void_Signing_Message { get; set; }

    /// <summary>
    /// The names are held in one text value and separated by commas, so a name containing a comma
    /// cannot be listed on its own.
    /// </summary>
    [MFPropertyDef(
       Required = false,
       AllowEmpty = true,
       Datatypes = new[] { MFDataType.MFDatatypeText })]
    [DataMember]
    [JsonConfEditor(Label = "Names of Restricted Files",
    HelpText = "Property for the names of the files that have " +
    "restricted visibility for some recipients. Names are " +
    "separated by commas (for example: \"Proposal.pdf, Contract.pdf\").")]
    public MFIdentifier MF_PD_AdobeSign_Restricted_Document_Names { get; set; }

    /// <summary>
    /// Per its help text, this is only used once the waiting, completed and declined recipient
    /// configurations are defined.
    /// </summary>
    [MFPropertyDef(
       Required = false,
       AllowEmpty = true,
       Datatypes = new[] { MFDataType.MFDatatypeMultiLineText })]
    [DataMember]
    [JsonConfEditor(Label = "Date and Time of Completed Signing",
    HelpText = "Multi-line text property for the date and time when each recipient " +
    "completed the signing process. This is only used if " +
    "\"Waiting for Recipients\", \"Completed by Recipients\", and " +
    "\"Declined by Recipients\" property configurations have been defined.")]
    public MFIdentifier MF_PD_AdobeSign_Signing_Timestamp_Details { get; set; }

    /// <summary>
    /// This is a text property. Per its help text, it may be filled automatically when a recipient
    /// uses password authentication and no password is entered by hand.
    /// </summary>
    [MFPropertyDef(
       Required = false,
       AllowEmpty = true,
       Datatypes = new[] { MFDataType.MFDatatypeText })]
    [DataMember]
    [JsonConfEditor(Label = "Password",
    HelpText = "The password that a recipient must have to access the document " +
    "in Adobe Acrobat Sign. The password is set automatically if the " +
    "recipient has the \"Password\" authentication method " +
    "enabled and the sender does not manually set the password.")]
    public MFIdentifier MF_PD_AdobeSign_AccessCode { get; set; }

    /// <summary>
    /// This is a multi-line text property, so several CC addresses can be held in one value.
    /// </summary>
    [MFPropertyDef(
       Required = false,
       AllowEmpty = true,
       Datatypes = new[] { MFDataType.MFDatatypeMultiLineText })]
    [DataMember]
    [JsonConfEditor(Label = "CC Emails",
    HelpText = "Multi-line text property for CC emails to which a copy of the document is sent.")]
    public MFIdentifier MF_PD_AdobeSign_CC { get; set; }

    /// <summary>
    /// This boolean works together with the restricted file names property above.
    /// </summary>
    [MFPropertyDef(
       Required = false,
       AllowEmpty = true,
       Datatypes = new[] { MFDataType.MFDatatypeBoolean })]
    [DataMember]
    [JsonConfEditor(Label = "Show Restricted Files to CC",
    HelpText = "If this is set to \"Yes\", " +
    "the CC recipients are able to see files that are set to be restricted.")]
    public MFIdentifier MF_PD_AdobeSign_CC_Can_See_Restricted_Documents { get; set; }
  }
  /// <summary>
  /// This is the root configuration object. Its DataMember Order values run from 1 to 12 across
  /// both properties and public fields. That order fixes the sequence of the serialized members and
  /// the sections shown in the editor.
  /// </summary>
  [DataContract]
  public class Configuration : ConfigurationBase
  {
    /// <summary>
    /// Only specified roles can see or change this switch. Its value also drives the ShowWhen
    /// condition on AdobeOEMConfiguration, and it defaults to false.
    /// </summary>
    [DataMember(Order = 1)]
    [JsonConfEditor(DefaultValue = false, Label = "Enable M-Files for Adobe Acrobat Sign E-Signature Package",
    HelpText = "When this is set to Yes, M-Files for Adobe Acrobat Sign E-Signature Package " +
    "is enabled and the partner application " +
    "for the integration is used for authentication " +
    "and webhook registration.")]
    [Security(ViewBy = SecurityAttribute.UserLevel.SpecifiedRolesOnly,
    ChangeBy = SecurityAttribute.UserLevel.SpecifiedRolesOnly)]
    public bool EnableAdobeOEM { get; set; }

    /// <summary>
    /// This and the next four bindings are marked required in both MFPropertyDef and the editor.
    /// Only specified roles may change them.
    /// </summary>
    [MFPropertyDef(Required = true,
    Datatypes = new[] { MFDataType.MFDatatypeText })]
    [DataMember(Order = 5)]
    [JsonConfEditor(Label = "Agreement",
    IsRequired = true,
    HelpText = "Property for the reference to a unique Adobe Acrobat Sign agreement. " +
    "This is used to retrieve completed documents from Adobe Sign.")]
    [Security(ChangeBy = SecurityAttribute.UserLevel.SpecifiedRolesOnly)]
    public MFIdentifier MF_PD_AdobeSign_Agreement { get; set; }

    [MFPropertyDef(Required = true,
    Datatypes = new[] { MFDataType.MFDatatypeText })]
    [DataMember(Order = 6)]
    [JsonConfEditor(Label = "Agreement Status",
    IsRequired = true,
    HelpText = "Property for the status of the document according to Adobe Acrobat Sign.")]
    [Security(ChangeBy = SecurityAttribute.UserLevel.SpecifiedRolesOnly)]
    public MFIdentifier MF_PD_AdobeSign_Status { get; set; }

    /// <summary>
    /// This must be a timestamp property, unlike the text-based bindings around it.
    /// </summary>
    [MFPropertyDef(Required = true,
    Datatypes = new[] { MFDataType.MFDatatypeTimestamp })]
    [DataMember(Order = 7)]
    [JsonConfEditor(Label = "Agreement Last Modified",
    IsRequired = true,
    HelpText = "Property for the date and time when the document was last changed " +
    "in Adobe Acrobat Sign.")]
    [Security(ChangeBy = SecurityAttribute.UserLevel.SpecifiedRolesOnly)]
    public MFIdentifier MF_PD_AdobeSign_LatestChange { get; set; }

    /// <summary>
    /// This is multi-line text, presumably so longer agreement URLs fit.
    /// </summary>
    [MFPropertyDef(Required = true,
    Datatypes = new[] { MFDataType.MFDatatypeMultiLineText })]
    [DataMember(Order = 8)]
    [JsonConfEditor(Label = "Agreement URL",
    IsRequired = true,
    HelpText = "Property for the URL to open the document for editing " +
    "or viewing in Adobe Acrobat Sign.")]
    [Security(ChangeBy = SecurityAttribute.UserLevel.SpecifiedRolesOnly)]
    public MFIdentifier MF_PD_AdobeSign_AgreementURL { get; set; }

    /// <summary>
    /// This binding is the only required one that also sets AllowEmpty to true. The property must
    /// be configured, but its value may be empty.
    /// </summary>
    [MFPropertyDef(Required = true,
    AllowEmpty = true,
    Datatypes = new[] { MFDataType.MFDatatypeText })]
    [DataMember(Order = 9)]
    [JsonConfEditor(Label = "Agreement Sender Email",
    IsRequired = true,
    HelpText = "Contains the Adobe Acrobat Sign account email " +
    "for the user who sends the agreement to the recipients.")]
    [Security(ChangeBy = SecurityAttribute.UserLevel.SpecifiedRolesOnly)]
    public MFIdentifier MF_PD_AdobeSign_Sender { get; set; }

    /// <summary>
    /// The ShowWhen expression looks at the sibling EnableAdobeOEM entry, so this section appears
    /// only while that switch is true. EmitDefaultValue false leaves a null section out when
    /// serializing. The property initializer gives it a non-null instance when the object is
    /// constructed.
    /// </summary>
    [DataMember(EmitDefaultValue = false, Order = 2)]
    [JsonConfEditor(Label = "M-Files Acrobat Sign Connect Configurations",
     IsRequired = false,
    HelpText = "Configurations to enable M-Files Acrobat Sign Connect.",
    ShowWhen = ".parent._children{ .key == 'EnableAdobeOEM' && .value == true }")]
    [Security(ViewBy = SecurityAttribute.UserLevel.SpecifiedRolesOnly,
    ChangeBy = SecurityAttribute.UserLevel.SpecifiedRolesOnly)]
    public AdobeSignOEMConfiguration AdobeOEMConfiguration { get; set; } = new AdobeSignOEMConfiguration();

    /// <summary>
    /// This section is limited to specified roles for both viewing and changing.
    /// </summary>
    [DataMember(EmitDefaultValue = false, Order = 3)]
    [JsonConfEditor(Label = "Webhook for Adobe Acrobat Sign",
   IsRequired = false,
   HelpText = "Settings for the registered webhook.\n" +
     "To verify service availability, open the following address in a web browser:\n" +
     "https://<application server address>:<application server port>/webhook/verify\n\n" +
     "If you do not receive an HTTP 200 OK response, contact M-Files Support.")]
    [Security(ViewBy = SecurityAttribute.UserLevel.SpecifiedRolesOnly,
    ChangeBy = SecurityAttribute.UserLevel.SpecifiedRolesOnly)]
    public WebhookConfiguration WebhookConfiguration { get; set; } = new WebhookConfiguration();

    /// <summary>
    /// This section is hidden in the editor. Its security level allows only specified views,
    /// extension methods and request handlers to read or write it, not administrators working
    /// through the editor.
    /// </summary>
    [DataMember(EmitDefaultValue = false, Order = 4)]
    [JsonConfEditor(Label = "OAuth Configurations",
    IsRequired = false,
    HelpText = "Configurations to enable OAuth authentication against Adobe Acrobat Sign API.",
    Hidden = true)]
    [Security(ViewBy = SecurityAttribute.UserLevel.SpecifiedViewsExtensionMethodsAndRequestHandlers,
    ChangeBy = SecurityAttribute.UserLevel.SpecifiedViewsExtensionMethodsAndRequestHandlers)]
    public AuthenticationConfiguration OAuthConfiguration { get; set; } = new AuthenticationConfiguration();

    /// <summary>
    /// This is a public field, not a property. It is still serialized because it carries
    /// DataMember. Although marked IsRequired in the editor, it starts as an empty list.
    /// </summary>
    [DataMember(EmitDefaultValue = false, Order = 10)]
    [JsonConfEditor(Label = "Workflow Configurations",
    IsRequired = true,
    HelpText = "Settings related to configuring workflows, including states and state transitions, as well as configuring properties of all recipients associated with them.")]
    [Security(ChangeBy = SecurityAttribute.UserLevel.SpecifiedRolesOnly)]
    public List<WorkflowConfiguration> AdobeSign_Workflow_Conf = new List<WorkflowConfiguration>();

    /// <summary>
    /// This section holds defaults such as the email and cancel messages. The document-level
    /// properties in AdvancedPropConf can override those defaults.
    /// </summary>
    [DataMember(EmitDefaultValue = false, Order = 11)]
    [JsonConfEditor(
      Label = "Advanced Configurations",
      HelpText = "Settings related to the default values for advanced configurations.")]
    [Security(ChangeBy = SecurityAttribute.UserLevel.SpecifiedRolesOnly)]
    public AdvancedConf AdvancedConf = new AdvancedConf();

    /// <summary>
    /// This is a public field like the two above. It starts with a fresh AdvancedPropertyConf whose
    /// bindings are all unset.
    /// </summary>
    [DataMember(EmitDefaultValue = false, Order = 12)]
    [JsonConfEditor(
      Label = "Advanced Property Configurations",
      HelpText = "Settings related to the document-level advanced property configurations.")]
    [Security(ChangeBy = SecurityAttribute.UserLevel.SpecifiedRolesOnly)]
    public AdvancedPropertyConf AdvancedPropConf = new AdvancedPropertyConf();

  }
}
