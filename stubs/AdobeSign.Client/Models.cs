// Stand-in for Adobe's Swagger C# client (not the real product): the REST v6 models the vault application uses.
// JSON names are Adobe's (camelCase through ModelBase); enums are written by name, Adobe's name given by EnumMember where it differs.
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using IO.Swagger.Client;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace IO.Swagger.Model
{
    public class BaseUriInfo : ModelBase
    {
        public string ApiAccessPoint { get; set; }
        public string WebAccessPoint { get; set; }
    }
}

namespace IO.Swagger.model.agreements
{
    public class TransientDocumentResponse : ModelBase
    {
        public string TransientDocumentId { get; set; }
    }

    public class FileInfo : ModelBase
    {
        public string TransientDocumentId { get; set; }
        public string Label { get; set; }
    }

    public class ExternalId : ModelBase
    {
        public string Id { get; set; }
    }

    public class PhoneInfo : ModelBase
    {
        public PhoneInfo(string countryCode = null, string phone = null)
        {
            CountryCode = countryCode;
            Phone = phone;
        }
        public string CountryCode { get; set; }
        public string Phone { get; set; }
    }

    public class ParticipantSecurityOption : ModelBase
    {
        /// <summary>
        /// Adobe Acrobat Sign REST v6 has more authentication methods than these three, such as KBA
        /// and WEB_IDENTITY; StringEnumConverter throws on a name the enum lacks, so reading a
        /// participant that uses one fails here.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public enum AuthenticationMethodEnum { NONE = 1, PASSWORD = 2, PHONE = 3 }

        public AuthenticationMethodEnum? AuthenticationMethod { get; set; }
        public string Password { get; set; }
        public PhoneInfo PhoneInfo { get; set; }
    }

    public class ParticipantSetMemberInfo : ModelBase
    {
        public string Email { get; set; }
        public ParticipantSecurityOption SecurityOption { get; set; }
    }

    public class ParticipantSetInfo : ModelBase
    {
        [JsonConverter(typeof(StringEnumConverter))]
        public enum RoleEnum
        {
            SIGNER = 1,
            APPROVER = 2,
            [EnumMember(Value = "ACCEPTOR")] ACCEPTER = 3,
            [EnumMember(Value = "CERTIFIED_RECIPIENT")] DELIVERRECIPIENT = 4,
            [EnumMember(Value = "FORM_FILLER")] FORMFILLER = 5,
            [EnumMember(Value = "DELEGATE_TO_SIGNER")] DELEGATETOSIGNER = 6,
            [EnumMember(Value = "DELEGATE_TO_APPROVER")] DELEGATETOAPPROVER = 7,
            [EnumMember(Value = "DELEGATE_TO_ACCEPTOR")] DELEGATETOACCEPTER = 8,
            [EnumMember(Value = "DELEGATE_TO_CERTIFIED_RECIPIENT")] DELEGATETODELIVERRECIPIENT = 9,
            [EnumMember(Value = "DELEGATE_TO_FORM_FILLER")] DELEGATETOFORMFILLER = 10
        }

        public List<ParticipantSetMemberInfo> MemberInfos { get; set; }
        public int? Order { get; set; }
        public RoleEnum? Role { get; set; }
        public string Name { get; set; }
        public List<string> VisiblePages { get; set; }
    }

    public class AgreementCcInfo : ModelBase
    {
        public AgreementCcInfo(string email = null)
        {
            Email = email;
        }
        public string Email { get; set; }
        public List<string> VisiblePages { get; set; }
    }

    public class AgreementCreationInfo : ModelBase
    {
        [JsonConverter(typeof(StringEnumConverter))]
        public enum SignatureTypeEnum { ESIGN = 1, WRITTEN = 2 }

        [JsonConverter(typeof(StringEnumConverter))]
        public enum StateEnum { AUTHORING = 1, DRAFT = 2, [EnumMember(Value = "IN_PROCESS")] IN__PROCESS = 3 }

        public string Name { get; set; }
        public string Message { get; set; }
        public List<FileInfo> FileInfos { get; set; }
        public List<ParticipantSetInfo> ParticipantSetsInfo { get; set; }
        public List<AgreementCcInfo> Ccs { get; set; }
        public SignatureTypeEnum? SignatureType { get; set; }
        public StateEnum? State { get; set; }
        public DateTime? ExpirationTime { get; set; }
        public bool? DocumentVisibilityEnabled { get; set; }
        public ExternalId ExternalId { get; set; }
    }

    public class AgreementCreationResponse : ModelBase
    {
        public string Id { get; set; }
    }

    public class AgreementInfo : ModelBase
    {
        [JsonConverter(typeof(StringEnumConverter))]
        public enum StatusEnum
        {
            DOCUMENTS_NOT_YET_PROCESSED = 1, DRAFT, AUTHORING, OUT_FOR_SIGNATURE, OUT_FOR_APPROVAL, OUT_FOR_ACCEPTANCE, OUT_FOR_DELIVERY,
            OUT_FOR_FORM_FILLING, SIGNED, APPROVED, ACCEPTED, DELIVERED, FORM_FILLED, CANCELLED, EXPIRED
        }

        public string Id { get; set; }
        public string Name { get; set; }
        public string Message { get; set; }
        public StatusEnum? Status { get; set; }
        public string SenderEmail { get; set; }
        public DateTime? CreatedDate { get; set; }
        public ExternalId ExternalId { get; set; }
        public List<ParticipantSetInfo> ParticipantSetsInfo { get; set; }
    }

    public class UserAgreement : ModelBase
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Status { get; set; }
    }

    public class UserAgreements : ModelBase
    {
        public List<UserAgreement> UserAgreementList { get; set; }
    }

    public class AgreementCancellationInfo : ModelBase
    {
        public string Comment { get; set; }
        public bool? NotifyOthers { get; set; }
    }

    public class AgreementStateInfo : ModelBase
    {
        [JsonConverter(typeof(StringEnumConverter))]
        public enum StateEnum { AUTHORING = 1, DRAFT, IN_PROCESS, CANCELLED }

        public StateEnum? State { get; set; }
        public AgreementCancellationInfo AgreementCancellationInfo { get; set; }
    }

    public class AgreementEvent : ModelBase
    {
        /// <summary>
        /// Adobe Acrobat Sign REST v6 reports more event types than this enum lists, such as
        /// EMAIL_VIEWED; StringEnumConverter throws on an unknown name, so GetEvents fails here for
        /// an agreement whose history holds one.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public enum TypeEnum
        {
            CREATED = 1,
            [EnumMember(Value = "ACTION_REQUESTED")] REQUIREDACTION,
            [EnumMember(Value = "ESIGNED")] ESIGN,
            [EnumMember(Value = "DIGSIGNED")] SIGN,
            [EnumMember(Value = "APPROVED")] APPROVE,
            [EnumMember(Value = "ACCEPTED")] ACCEPT,
            [EnumMember(Value = "DELIVERED")] DELIVER,
            [EnumMember(Value = "REJECTED")] DECLINE,
            [EnumMember(Value = "RECALLED")] CANCEL,
            [EnumMember(Value = "EXPIRED")] EXPIRE,
            [EnumMember(Value = "DELEGATED")] TASKDELEGATED,
            [EnumMember(Value = "SIGNER_SUGGESTED_CHANGES")] CHANGESREQUESTED,
            [EnumMember(Value = "PARTICIPANT_ADDED")] PARTICIPANTADDED,
            [EnumMember(Value = "WORKFLOW_INITIATED")] WORKFLOWINITIATED,
            REJECT,
            OBJECT
        }

        public TypeEnum? Type { get; set; }
        public DateTime? Date { get; set; }
        public string ParticipantId { get; set; }
        public string ParticipantEmail { get; set; }
        public string ActingUserEmail { get; set; }
        public string Comment { get; set; }
        public string Description { get; set; }
    }

    public class AgreementEventList : ModelBase
    {
        public List<AgreementEvent> Events { get; set; }
    }

    public class DetailedParticipantInfo : ModelBase
    {
        public string Id { get; set; }
        public string Email { get; set; }
        public string Name { get; set; }
    }

    public class DetailedParticipantSetInfo : ModelBase
    {
        [JsonConverter(typeof(StringEnumConverter))]
        public enum StatusEnum
        {
            NOT_YET_VISIBLE = 1, WAITING_FOR_OTHERS, WAITING_FOR_MY_SIGNATURE, WAITING_FOR_MY_APPROVAL, WAITING_FOR_MY_ACCEPTANCE,
            WAITING_FOR_MY_DELIVERY, WAITING_FOR_MY_FORM_FILLING, COMPLETED, SIGNED, APPROVAL_ACCEPTED, FAILED, REJECTED, APPROVAL_DECLINED, CANCELLED, EXPIRED
        }

        public string Id { get; set; }
        public string Name { get; set; }
        public List<DetailedParticipantInfo> MemberInfos { get; set; }
        public int? Order { get; set; }
        public ParticipantSetInfo.RoleEnum? Role { get; set; }
        public StatusEnum? Status { get; set; }
    }

    public class MembersInfo : ModelBase
    {
        public List<DetailedParticipantSetInfo> ParticipantSets { get; set; }
    }

    public class Document : ModelBase
    {
        public Document() { }

        public Document(string id, string label, int? numPages, string mimeType, string name)
        {
            Id = id;
            Label = label;
            NumPages = numPages;
            MimeType = mimeType;
            Name = name;
        }

        public string Id { get; set; }
        public string Label { get; set; }
        public int? NumPages { get; set; }
        public string MimeType { get; set; }
        public string Name { get; set; }
    }

    public class AgreementDocuments : ModelBase
    {
        public List<Document> Documents { get; set; }
    }

    public class CommonViewConfiguration : ModelBase
    {
        public CommonViewConfiguration(bool? account = null, string locale = null, bool? hideHeaderFooter = null)
        {
            AutoLoginUser = account;
            Locale = locale;
            NoChrome = hideHeaderFooter;
        }
        public bool? AutoLoginUser { get; set; }
        public string Locale { get; set; }
        public bool? NoChrome { get; set; }
    }

    public class ComposeViewConfiguration : ModelBase
    {
        public ComposeViewConfiguration(string locale = null, bool? noChrome = null)
        {
            Locale = locale;
            NoChrome = noChrome;
        }
        public string Locale { get; set; }
        public bool? NoChrome { get; set; }
    }

    public class AgreementViewInfo : ModelBase
    {
        [JsonConverter(typeof(StringEnumConverter))]
        public enum NameEnum { DOCUMENTS = 1, SIGNING, LOGIN, SENDERVIEWAUTHORING, SENDERVIEWEDIT, SENDERECIPIENTVIEWING }

        public NameEnum? Name { get; set; }
        public CommonViewConfiguration CommonViewConfiguration { get; set; }
        public ComposeViewConfiguration ComposeViewConfiguration { get; set; }
    }

    public class AgreementView : ModelBase
    {
        public string Name { get; set; }
        public string Url { get; set; }
    }

    public class AgreementViews : ModelBase
    {
        public List<AgreementView> AgreementViewList { get; set; }
    }
}

namespace IO.Swagger.model.webhooks
{
    public class WebhookUrlInfo : ModelBase
    {
        public string Url { get; set; }
    }

    public class WebhookAgreementEvents : ModelBase
    {
        public bool? IncludeDetailedInfo { get; set; }
        public bool? IncludeDocumentsInfo { get; set; }
        public bool? IncludeParticipantsInfo { get; set; }
        public bool? IncludeSignedDocuments { get; set; }
    }

    public class WebhookConditionalParams : ModelBase
    {
        public WebhookAgreementEvents WebhookAgreementEvents { get; set; }
    }

    public class WebhookInfo : ModelBase
    {
        [JsonConverter(typeof(StringEnumConverter))]
        public enum ScopeEnum { ACCOUNT = 1, GROUP, USER }

        [JsonConverter(typeof(StringEnumConverter))]
        public enum StateEnum { ACTIVE = 1, INACTIVE }

        [JsonConverter(typeof(StringEnumConverter))]
        public enum StatusEnum { ACTIVE = 1, INACTIVE }

        /// <summary>
        /// Adobe Acrobat Sign offers more webhook events than these seven, such as AGREEMENT_ALL;
        /// reading a webhook subscribed to any other event fails here in StringEnumConverter.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public enum WebhookSubscriptionEventsEnum
        {
            [EnumMember(Value = "AGREEMENT_CREATED")] AGREEMENTCREATED = 1,
            [EnumMember(Value = "AGREEMENT_ACTION_REQUESTED")] AGREEMENTSHAREDFORSIGNING,
            [EnumMember(Value = "AGREEMENT_ACTION_COMPLETED")] PARTICIPANTSIGNEDALL,
            [EnumMember(Value = "AGREEMENT_WORKFLOW_COMPLETED")] AGREEMENTSIGNED,
            [EnumMember(Value = "AGREEMENT_REJECTED")] AGREEMENTREJECTED,
            [EnumMember(Value = "AGREEMENT_RECALLED")] AGREEMENTCANCELLED,
            [EnumMember(Value = "AGREEMENT_EXPIRED")] AGREEMENTEXPIRED
        }

        public string Id { get; set; }
        public string Name { get; set; }
        public ScopeEnum? Scope { get; set; }
        public StateEnum? State { get; set; }
        public StatusEnum? Status { get; set; }
        public List<WebhookSubscriptionEventsEnum> WebhookSubscriptionEvents { get; set; }
        public WebhookUrlInfo WebhookUrlInfo { get; set; }
        public WebhookConditionalParams WebhookConditionalParams { get; set; }
    }

    public class WebhookCreationResponse : ModelBase
    {
        public string Id { get; set; }
    }

    public class UserWebhook : ModelBase
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public WebhookInfo.ScopeEnum? Scope { get; set; }
        public WebhookInfo.StateEnum? State { get; set; }
        public WebhookInfo.StatusEnum? Status { get; set; }
        public WebhookUrlInfo WebhookUrlInfo { get; set; }
    }

    public class UserWebhooks : ModelBase
    {
        public List<UserWebhook> UserWebhookList { get; set; }
    }
}
