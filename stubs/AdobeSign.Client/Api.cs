// Stand-in for Adobe's Swagger C# client (not the real product): the REST v6 calls the vault application makes, sent with RestSharp.
using System.IO;
using IO.Swagger.Client;
using IO.Swagger.Model;
using IO.Swagger.model.agreements;
using IO.Swagger.model.webhooks;
using RestSharp;

namespace IO.Swagger.Api
{
    public class BaseUrisApi : ApiBase
    {
        public BaseUrisApi(string basePath = null) : base(basePath) { }

        public BaseUriInfo GetBaseUris(string authorization, string xApiUser = null) =>
            Call<BaseUriInfo>(nameof(GetBaseUris), Method.GET, "baseUris", authorization, xApiUser);
    }

    public class TransientDocumentsApi : ApiBase
    {
        public TransientDocumentsApi(string basePath = null) : base(basePath) { }

        public TransientDocumentResponse CreateTransientDocument(string authorization, Stream file, string xApiUser = null,
            string xOnBehalfOfUser = null, string fileName = null, string mimeType = null)
        {
            MemoryStream data = new MemoryStream();
            file.CopyTo(data);
            // A missing or empty mimeType becomes application/pdf here, and the Mime-Type form
            // field is always sent; the generated Swagger client adds that field only when a value
            // is passed.
            string type = string.IsNullOrEmpty(mimeType) ? "application/pdf" : mimeType;
            return Call<TransientDocumentResponse>(nameof(CreateTransientDocument), Method.POST, "transientDocuments", authorization, xApiUser,
                setup: r =>
                {
                    r.AlwaysMultipartFormData = true;
                    if (xOnBehalfOfUser != null) r.AddHeader("x-on-behalf-of-user", xOnBehalfOfUser);
                    if (fileName != null) r.AddParameter("File-Name", fileName);
                    r.AddParameter("Mime-Type", type);
                    // The file part is named fileName or document.pdf here; the generated Swagger
                    // client takes the name from a FileStream and otherwise uses
                    // no_file_name_provided.
                    r.AddFile("File", data.ToArray(), fileName ?? "document.pdf", type);
                });
        }
    }

    public class AgreementsApi : ApiBase
    {
        public AgreementsApi(string basePath = null) : base(basePath) { }

        static string A(string id) => "agreements/" + Seg(id);

        public UserAgreements GetAgreements(string authorization, string xApiUser = null, string externalId = null) =>
            Call<UserAgreements>(nameof(GetAgreements), Method.GET, "agreements", authorization, xApiUser,
                setup: r => { if (externalId != null) r.AddQueryParameter("externalId", externalId); });

        public AgreementCreationResponse CreateAgreement(string authorization, AgreementCreationInfo agreementInfo, string xApiUser = null) =>
            Call<AgreementCreationResponse>(nameof(CreateAgreement), Method.POST, "agreements", authorization, xApiUser, agreementInfo);

        public AgreementInfo GetAgreementInfo(string authorization, string agreementId, string xApiUser = null) =>
            Call<AgreementInfo>(nameof(GetAgreementInfo), Method.GET, A(agreementId), authorization, xApiUser);

        public void UpdateAgreementState(string authorization, string ifMatch, string agreementId, AgreementStateInfo agreementStateInfo, string xApiUser = null) =>
            Call(nameof(UpdateAgreementState), Method.PUT, A(agreementId) + "/state", authorization, xApiUser, agreementStateInfo, ifMatch);

        public AgreementEventList GetEvents(string authorization, string agreementId, string xApiUser = null) =>
            Call<AgreementEventList>(nameof(GetEvents), Method.GET, A(agreementId) + "/events", authorization, xApiUser);

        public MembersInfo GetAllMembers(string authorization, string agreementId, string xApiUser = null) =>
            Call<MembersInfo>(nameof(GetAllMembers), Method.GET, A(agreementId) + "/members", authorization, xApiUser);

        public AgreementDocuments GetAllDocuments(string authorization, string Agreement, string xApiUser = null) =>
            Call<AgreementDocuments>(nameof(GetAllDocuments), Method.GET, A(Agreement) + "/documents", authorization, xApiUser);

        public byte[] GetDocument(string authorization, string Agreement, string documentId, string xApiUser = null) =>
            Call(nameof(GetDocument), Method.GET, A(Agreement) + "/documents/" + Seg(documentId), authorization, xApiUser).RawBytes;

        /// <summary>supportingDocuments: attachSupportingDocuments; includeSupportingDocumentIds: attachAuditReport.</summary>
        public byte[] GetCombinedDocument(string authorization, string Agreement, string xApiUser = null,
            bool? supportingDocuments = null, bool? includeSupportingDocumentIds = null) =>
            Call(nameof(GetCombinedDocument), Method.GET, A(Agreement) + "/combinedDocument", authorization, xApiUser, setup: r =>
            {
                if (supportingDocuments != null) r.AddQueryParameter("attachSupportingDocuments", supportingDocuments.Value ? "true" : "false");
                if (includeSupportingDocumentIds != null) r.AddQueryParameter("attachAuditReport", includeSupportingDocumentIds.Value ? "true" : "false");
            }).RawBytes;

        public byte[] GetAuditTrail(string authorization, string Agreement, string xApiUser = null) =>
            Call(nameof(GetAuditTrail), Method.GET, A(Agreement) + "/auditTrail", authorization, xApiUser).RawBytes;

        public AgreementViews CreateAgreementView(string authorization, string agreementId, AgreementViewInfo agreementViewInfo, string xApiUser = null) =>
            Call<AgreementViews>(nameof(CreateAgreementView), Method.POST, A(agreementId) + "/views", authorization, xApiUser, agreementViewInfo);
    }

    public class WebhooksApi : ApiBase
    {
        public WebhooksApi(string basePath = null) : base(basePath) { }

        public WebhookCreationResponse CreateWebhook(string authorization, WebhookInfo webhookInfo, string xApiUser = null) =>
            Call<WebhookCreationResponse>(nameof(CreateWebhook), Method.POST, "webhooks", authorization, xApiUser, webhookInfo);

        public UserWebhooks GetWebhooks(string authorization, string xApiUser = null) =>
            Call<UserWebhooks>(nameof(GetWebhooks), Method.GET, "webhooks", authorization, xApiUser);

        public WebhookInfo GetWebhookInfo(string authorization, string webhookId, string xApiUser = null) =>
            Call<WebhookInfo>(nameof(GetWebhookInfo), Method.GET, "webhooks/" + Seg(webhookId), authorization, xApiUser);

        public void DeleteWebhook(string authorization, string ifMatch, string webhookId, string xApiUser = null) =>
            Call(nameof(DeleteWebhook), Method.DELETE, "webhooks/" + Seg(webhookId), authorization, xApiUser, ifMatch: ifMatch);
    }
}
