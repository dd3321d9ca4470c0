/*
 * These tests drive workflow transitions through the host and check the refusals, plus the
 * branches that depend on Adobe's answers and on configuration flags. Each test signs in without a
 * webhook and first lets the start-up licence task run, then marks the licence valid. It creates
 * documents, moves them with Transition and reads the outcome from the returned text, the "show"
 * output or property values. A refused transition returns text beginning "transition failed: ",
 * followed by the application's message.
 */
using System.IO;
using AdobeSignVaultApp.Tests.Jobs;
using IO.Swagger.Api;
using IO.Swagger.model.agreements;
using Xunit;
using FileInfo = IO.Swagger.model.agreements.FileInfo;

namespace AdobeSignVaultApp.Tests.Rules
{
    /// <summary>The refusals and branches of the workflow transitions, through the host.</summary>
    public class SigningRulesTests : SigningTest
    {
        [Fact]
        public void SendingIsRefusedWithTheCodesMessage()
        {
            // No webhook is registered, because results are read straight from the transition
            // output and properties.
            SignIn(registerWebhook: false);
            BehindLicenceCheck();
            string text = Path.GetTempFileName() + ".txt";
            File.WriteAllText(text, "no PDF");
            // This document is created first, so its object ID is known and can be placed in the
            // agreement's external ID below.
            string duplicate = Add(Files("Service Agreement"));
            // The Adobe REST v6 API is reached on this test's service, with the authorization
            // taken from the application's current tokens.
            string api = ServiceUrl + "/api/rest/v6/", auth = AdobeAuthorization.GetAuthorization(App.AdobeTokens, App);
            using (FileStream pdf = File.OpenRead(Files("Notice")))
            {
                // The sender has an agreement in Adobe with the external id the send would give (title, version, object).
                new AgreementsApi(api).CreateAgreement(auth, new AgreementCreationInfo
                {
                    Name = "Doc", SignatureType = AgreementCreationInfo.SignatureTypeEnum.ESIGN, State = AgreementCreationInfo.StateEnum.DRAFT,
                    ExternalId = new ExternalId { Id = "Doc20-" + duplicate },
                    FileInfos = new() { new FileInfo { TransientDocumentId = new TransientDocumentsApi(api).CreateTransientDocument(auth, pdf).TransientDocumentId } }
                }, "email:bob@example.com");
            }

            // Besides the message, this checks that the object is still at version 1, so a refused
            // send left no new version behind.
            void Refused(string d, string message, string user = "bob")
            {
                Assert.StartsWith("transition failed: " + message, Transition(d, "UnsignedToSent", user));
                Assert.Contains("version 1\n", Run("show " + d));
            }
            // An empty property string gives the document no recipients.
            Refused(Add(Files("Service Agreement"), ""), "At least one recipient must be defined in document metadata.");
            // The restricted file name does not match any file on the object.
            Refused(Add(Files("Service Agreement"), "PD.AdobeSign.Signers=1 PD.AdobeSign.RestrictedFiles=Terms.pdf"),
                "The document can't be sent for signing because the document \"Terms.pdf\" specified as a property value doesn't exist.");
            // The object holds only a text file, so there is no PDF to send.
            Refused(Add(text), "The object doesn't have any PDF documents to be sent for signing.");
            Refused(duplicate, "Duplicate document found in Adobe Sign");
            // The second file is not a real PDF. The first file uploads, and the upload of this
            // one is rejected as an unsupported media type.
            string broken = Path.Combine(Path.GetTempPath(), "Warranty.pdf"); // sent after the first document
            File.WriteAllText(broken, "no PDF");
            Refused(Add(Files("Service Agreement") + "," + broken), "Error calling CreateTransientDocument: {\"code\":\"UNSUPPORTED_MEDIA_TYPE\"");

            // eve is a vault user without an Adobe account: sent with the integration account only when it is allowed.
            Configure(c => c["AdvancedConf"]["AdobeSign_Use_Integration_Account"] = false);
            Refused("1", "Sorry, but sending documents for signing requires an Adobe Acrobat Sign account, which seems to be missing for the user eve@example.com.", "eve");
        }

        [Fact]
        public void SendingFailsWhenTheAgreementCantBeRecordedOrAdobeCantBeReached()
        {
            string apiUser = "bob@example.com";
            // Called with null objects, the upload task throws an InformationalException before
            // anything is sent.
            Assert.Throws<InformationalException>(() => App.MFAdobeSign.ExecuteUploadTask(null, null, "Doc", "", null, null, false, ref apiUser));

            SignIn(registerWebhook: false);
            BehindLicenceCheck();
            // The loaded configuration now names a property the vault lacks, so recording the
            // agreement fails after the send.
            App.CurrentConfiguration().MF_PD_AdobeSign_LatestChange.ID = 9999; // a property definition that the vault no longer has
            Assert.StartsWith("transition failed: ", Transition("1", "UnsignedToSent"));
            // The failed transition leaves the object in Unsigned.
            Assert.Contains("State: Unsigned", Run("show 1"));
        }

        [Fact]
        public void RecipientsCanBeAddedInAdobeOnlyWhenAllowed()
        {
            SignIn(registerWebhook: false);
            BehindLicenceCheck();
            // With adding recipients in Adobe allowed, a document without recipients can still
            // move to Editing.
            Assert.Contains("State: Editing", Transition(Add(Files("Service Agreement"), ""), "UnsignedToEditing"));

            // Once adding is disallowed, the same kind of document is refused for lack of
            // recipients.
            Configure(c => c["AdvancedConf"]["AdobeSign_Allow_Adding_Recipients"] = false);
            Assert.Equal("transition failed: At least one recipient must be defined in document metadata.",
                Transition(Add(Files("Service Agreement"), ""), "UnsignedToEditing"));
            // Object 1 moves to Editing, and its agreement is left in AUTHORING with a sender
            // authoring URL.
            Transition("1", "UnsignedToEditing");
            Assert.Equal("AUTHORING", Prop("1", "PD.AdobeSign.Status"));
            Assert.Contains("view=SENDERVIEWAUTHORING", Prop("1", "PD.AdobeSign.AgreementURL"));
        }

        [Fact]
        public void CancellingACompletedAgreementIsRefused()
        {
            SignIn(registerWebhook: false);
            BehindLicenceCheck();
            string d = Add(Files("Service Agreement"), "PD.AdobeSign.Signers=1");
            Transition(d, "UnsignedToSent");
            // The service's control endpoint signs as Carol, the only recipient, which completes
            // the agreement in Adobe.
            Control($"agreements/{Prop(d, "PD.AdobeSign.Agreement")}/participants/carol@example.com/sign");

            // Cancelling is refused because Adobe reports the agreement as completed, and the
            // object stays in Sent for signing.
            Assert.StartsWith("transition failed: Sorry, but you can't cancel the signing process because it has already been completed.",
                Transition(d, "SentToCanceled"));
            Assert.Contains("State: Sent for signing", Run("show " + d));
        }
    }
}
