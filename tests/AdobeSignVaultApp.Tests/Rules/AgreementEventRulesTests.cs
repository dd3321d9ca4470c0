/*
 * Calls the agreement event handler, the document upload and the usage notification check
 * directly, alongside full webhook runs, to pin down their rules: which events are skipped for an
 * object's stored status, how each signer is tracked and timestamped, how uploaded documents find
 * the files they replace, and at which shares of the quota notifications go out. Documents are
 * written to temporary files and uploaded in one check-out, after which the object's latest files
 * are listed for comparison.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using AdobeSignVaultApp.src.WebhookEvents;
using AdobeSignVaultApp.Tests.Jobs;
using MFilesAPI;
using Xunit;

namespace AdobeSignVaultApp.Tests.Rules
{
    public class AgreementEventRulesTests : AgreementTest
    {
        /// <summary>
        /// Parses the new object's id from add output such as "0-12 ...", which gives 12; the
        /// default file is the notice.
        /// </summary>
        int Add(string properties, string files = null) =>
            int.Parse(Regex.Match(Run($"add Doc \"{files ?? Notice}\" 38=101 39=201 {properties}"), @"^0-(\d+)").Groups[1].Value);

        [Fact]
        public void EventsAreSkippedWhenTheObjectIsAlreadyThere()
        {
            // The agreement status stored in the object, the event, and whether the event is handled (a new version; without
            // an Adobe connection the event's own fields are written).
            var cases = new[]
            {
                ("SIGNED", "AGREEMENT_WORKFLOW_COMPLETED", false), // already completed
                ("OUT_FOR_SIGNATURE", "AGREEMENT_WORKFLOW_COMPLETED", true),
                ("CANCELLED", "AGREEMENT_RECALLED", false), // already canceled
                ("EXPIRED", "AGREEMENT_REJECTED", false),
                ("OUT_FOR_SIGNATURE", "AGREEMENT_RECALLED", true),
                ("OUT_FOR_SIGNATURE", "AGREEMENT_ACTION_REQUESTED", false), // taken only while still editing
                ("DRAFT", "AGREEMENT_ACTION_REQUESTED", true),
            };
            foreach (var (status, evt, handled) in cases)
            {
                // The agreement id joins status and event, so each case creates and finds its own
                // object.
                int id = Add($"PD.AdobeSign.Agreement=A{status}{evt} PD.AdobeSign.Status={status}");
                // The event always reports CANCELLED; whether it is applied depends only on the
                // stored status and the event type.
                var incoming = new AdobeAcrobatSignEvent
                {
                    @event = evt, agreement = new AgreementBase { id = $"A{status}{evt}", status = "CANCELLED", createdDate = "2026-01-01T00:00:00Z" }
                };
                AgreementEventHandler.HandleAgreement(App, incoming, App.CurrentConfiguration(), Vault, App.MFAdobeSign, null, App.allWorkflowIDs, "", evt);
                // A handled event adds a version, so version 2 means handled and version 1 means
                // skipped.
                Assert.True(Run("show " + id).StartsWith($"0-{id} version {(handled ? 2 : 1)}"), $"{status} {evt}");
            }
        }

        [Fact]
        public void EachSignerMovesOnItsOwnAndIsTimestampedOnce()
        {
            int doc = Add("PD.AdobeSign.Signers=1,3"); // Carol, then Erin
            string id = Send(doc.ToString());
            WaitFor($"{doc}", "Summary.pdf");
            Control($"agreements/{id}/participants/carol@example.com/sign");
            string shown = WaitFor($"{doc}", "Signed by Signers: Carol Customer");
            // After the first signer signs, the second is still waiting and has no timestamp yet.
            Assert.Contains("Waiting for Signers: Erin Witness", shown);
            Assert.DoesNotContain("Erin Witness: ", shown);

            Control($"agreements/{id}/participants/erin@example.com/decline");
            shown = WaitFor($"{doc}", "Declined by Signers: Erin Witness");
            Assert.Contains("Signed by Signers: Carol Customer", shown);
            Assert.DoesNotContain("Waiting for Signers", shown);
            // Timestamps appear in signing order, each on its own line.
            Assert.Matches(@"Signing Timestamps: Carol Customer: [^\n]+ UTC\n\s*Erin Witness: [^\n]+ UTC", shown);
            // The first signer's timestamp is not written again when the second signer's event
            // arrives.
            Assert.Single(Regex.Matches(shown, "Carol Customer: "));
        }

        [Fact]
        public void SignersInTheSameSecondAreBothTimestamped()
        {
            int doc = Add("PD.AdobeSign.Signers=1,3");
            string id = Send(doc.ToString());
            WaitFor($"{doc}", "Summary.pdf");
            while (DateTime.UtcNow.Millisecond > 500) Thread.Sleep(10);
            Control($"agreements/{id}/participants/carol@example.com/sign");
            Control($"agreements/{id}/participants/erin@example.com/sign");
            Assert.Matches(@"Signing Timestamps: Carol Customer: [^\n]+ UTC\n\s*Erin Witness: [^\n]+ UTC", WaitFor($"{doc}", "State: Signed"));
        }

        [Fact]
        public void DocumentsThatCantBeListedFailWithAdobesError()
        {
            SignIn(registerWebhook: false);
            // With the summary off, the unknown id fails while its documents are listed, and the
            // exception text keeps Adobe's error code.
            App.CurrentConfiguration().AdvancedConf.AdobeSign_Summary_Include = false;
            var agreement = new src.Helper.MFilesAgreement { AgreementEvent = new AdobeAcrobatSignEvent { agreement = new AgreementBase { id = "UNKNOWN" } } };
            Assert.Contains("INVALID_AGREEMENT_ID", Assert.Throws<IO.Swagger.Client.ApiException>(() => App.MFAdobeSign.GetDocuments(agreement)).Message);
        }

        [Fact]
        public void UsageIsNotifiedAtHalfFourFifthsNineTenthsAndAllOfTheQuantity()
        {
            // Counts 1 to 11 against a quantity of 10 are stored and checked one at a time.
            for (int count = 1; count <= 11; count++)
            {
                VaultApplication.SetAgreementReportToNVS(Vault, new AdobeSignAccount.UserInfoItem { sentAgreementsCount = count, agreementsQuantity = 10 });
                App.CheckNotificationSending();
            }
            // Exactly four notifications, one per threshold in rising order; every other count,
            // including 11 over the quantity, adds none.
            Assert.Equal(new[] { "50%", "80%", "90%", "100%" }, Vault.CustomNotifications.Select(n => Regex.Match(n.Subject, @"\d+% used").Value.Replace(" used", "")));
        }

        class Doc : MFAdobeSignDocument
        {
            /// <summary>
            /// Writes the content to the document's file path in the temp folder; the summary flag
            /// changes only the last base argument.
            /// </summary>
            public Doc(string name, string fileId, string content, bool summary = false) : base(name, Path.GetTempPath(), fileId, summary ? "0" : "T")
                => File.WriteAllText(FilePath, content);
        }

        class Docs : MFAdobeSignDocuments
        {
            /// <summary>
            /// The using block around Docs disposes them once the upload is done.
            /// </summary>
            public Docs(Doc[] docs) : base(Path.GetTempPath()) => MFDocs.AddRange(docs);
        }

        /// <summary>Uploads the documents to the object as one check-out and lists its files then: "title.ext=content" by file id.</summary>
        string Upload(int objectId, string fileIdMapping, params Doc[] docs)
        {
            Configuration config = App.CurrentConfiguration();
            ObjVer v = Vault.ObjectOperations.CheckOut(new ObjID { Type = 0, ID = objectId }).ObjVer;
            // The mapping is set on the checked-out version before the upload runs.
            if (fileIdMapping != null)
            {
                PropertyValue mapping = new PropertyValue { PropertyDef = config.AdvancedPropConf.MF_PD_AdobeSign_FilesIDMapping.ID };
                mapping.TypedValue.SetValue(MFDataType.MFDatatypeMultiLineText, fileIdMapping);
                Vault.ObjectPropertyOperations.SetProperty(v, mapping);
            }
            using (Docs d = new Docs(docs))
            {
                // The version's current files are what the uploaded documents are matched against.
                d.UploadToMFiles(Vault, v, Vault.ObjectFileOperations.GetFiles(v), config);
            }
            Vault.ObjectOperations.CheckIn(v);
            string path = Path.GetTempFileName();
            // Version -1 reads the latest version after check-in, and sorting by id puts added
            // files last, e.g. "Notice.pdf=N1, Price Appendix.pdf=P1, Other.pdf=O1".
            return string.Join(", ", Vault.ObjectFileOperations.GetFiles(new ObjVer { Type = 0, ID = objectId, Version = -1 }).OrderBy(f => f.ID).Select(f =>
            {
                Vault.ObjectFileOperations.DownloadFile(f.ID, f.Version, path);
                return $"{f.Title}.{f.Extension}={File.ReadAllText(path)}";
            }));
        }

        /// <summary>
        /// The files collection starts at 1, so index 1 is the object's first file.
        /// </summary>
        ObjectFile FileOf(int objectId, int index) => Vault.ObjectFileOperations.GetFiles(new ObjVer { Type = 0, ID = objectId, Version = -1 })[index];

        [Fact]
        public void FilesAreReplacedByFileIdOrByNameOrAdded()
        {
            // Without the summary only the given documents are uploaded; the single-file object
            // keeps its file name though the document is called Signed.
            App.CurrentConfiguration().AdvancedConf.AdobeSign_Summary_Include = false;

            // A single-file object takes a document without a file id as its file.
            Assert.Equal("Service Agreement.pdf=S1", Upload(1, null, new Doc("Signed", null, "S1")));

            // Else by file id, by name (without an id), or the document is added.
            int two = Add("", Notice + "," + Path.Combine(Example, "files", "Price Appendix.pdf"));
            // The notice is matched by its file id though the document is named Whatever, the
            // price appendix by name without an id, and Other matches nothing so it is added.
            Assert.Equal("Notice.pdf=N1, Price Appendix.pdf=P1, Other.pdf=O1",
                Upload(two, null, new Doc("Whatever", FileOf(two, 1).ID.ToString(), "N1"), new Doc("Price Appendix", null, "P1"), new Doc("Other", null, "O1")));
        }

        [Fact]
        public void SummaryIsAddedWhenConfiguredAndFilesFollowTheirGuidMapping()
        {
            Configuration config = App.CurrentConfiguration();
            int doc = Add("", Notice + "," + Path.Combine(Example, "files", "Price Appendix.pdf"));
            ObjectFile notice = FileOf(doc, 1);
            string price = FileOf(doc, 2).ID.ToString();

            // With the summary off a summary document is ignored; on, it is added, and a second
            // upload replaces it by name.
            config.AdvancedConf.AdobeSign_Summary_Include = false;
            Assert.DoesNotContain("Summary", Upload(doc, null, new Doc("Summary", null, "A1", true)));
            config.AdvancedConf.AdobeSign_Summary_Include = true;
            Upload(doc, null, new Doc("Summary", null, "A1", true));
            string files = Upload(doc, null, new Doc("Summary", null, "A2", true));
            Assert.EndsWith("Summary.pdf=A2", files);
            Assert.Single(Regex.Matches(files, "Summary")); // replaced by name, not added again

            // With GUID replication, the mapping's file id points at the file by its GUID; a document without a mapping falls back to its file id.
            config.AdvancedConf.AdobeSign_Use_File_GUID_For_Replication = true;
            // The mapping JSON ties the notice's file GUID to id 77, so the document with id 77
            // lands on the notice; the price appendix has no entry and matches by its own file id.
            Assert.StartsWith("Notice.pdf=N2, Price Appendix.pdf=P2,",
                Upload(doc, $"{{\"{notice.FileGUID}\": 77}}", new Doc("Notice", "77", "N2"), new Doc("Price Appendix", price, "P2")));
        }
    }
}
