/*
 * These tests exercise recipient building, document visibility, signature tags and access codes
 * directly against an example vault loaded from a JSON file, without the host. Create and Group
 * make vault objects and multi-select contact lookups. Add feeds one recipient group at a time
 * into AddSigners, which accumulates recipients and their routing order. ToAdobeSignSigners then
 * turns the recipients into participant sets, checked against each document's visibility and
 * signature tags. The access-code test reaches a private method of VaultApplication by reflection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using IO.Swagger.model.agreements;
using MFilesAPI;
using Xunit;

namespace AdobeSignVaultApp.Tests.Rules
{
    /// <summary>Recipients from the recipient groups, their visible documents and signature tags, the access code.</summary>
    public class SignerRulesTests
    {
        // The example vault: contacts 1 Carol, 2 Dave (with phone), 3 Erin; Signers 1010, Approvers 1011.
        const int Signers = 1010, Approvers = 1011;
        static readonly int[] NameEmail = { 1020, 1021 }, Phone = { 1022, 1023 };
        /// <summary>
        /// This is an instance field, so each test instance loads the vault from the file again.
        /// </summary>
        readonly Vault vault = Vault.LoadFromFile(Path.Combine(AppContext.BaseDirectory, "example", "vault.json"));

        /// <summary>
        /// Builds a lookup value of contact objects (type 101), always under property Signers. The
        /// group a recipient belongs to is passed separately to AddSigners.
        /// </summary>
        static PropertyValue Group(params int[] contacts)
        {
            Lookups lookups = new Lookups();
            // Index -1 appends each contact in the order given.
            foreach (int c in contacts) lookups.Add(-1, new Lookup { ObjectType = 101, Item = c });
            PropertyValue value = new PropertyValue { PropertyDef = Signers };
            value.TypedValue.SetValueToMultiSelectLookup(lookups);
            return value;
        }

        /// <summary>
        /// Creates an object of the given type with the class and the given property values, and
        /// attaches each named PDF from example/files. It returns the new object's ID.
        /// </summary>
        int Create(int type, int cls, Dictionary<int, string> values, params string[] files)
        {
            PropertyValues properties = new PropertyValues();
            // Property 100 carries the object's class.
            properties.Add(-1, new PropertyValue { PropertyDef = 100, TypedValue = { Value = cls } });
            foreach (var v in values) properties.Add(-1, new PropertyValue { PropertyDef = v.Key, TypedValue = { Value = v.Value } });
            SourceObjectFiles sources = new SourceObjectFiles();
            foreach (string f in files) sources.AddFile(f, "pdf", Path.Combine(AppContext.BaseDirectory, "example", "files", f + ".pdf"));
            return vault.ObjectOperations.CreateNewObjectEx(type, properties, sources, false).ObjVer.ID;
        }

        /// <summary>Adds the contacts of a group (Signers sign, Approvers approve) with the group's routing order and authentication.</summary>
        MFAdobeSignSigners Add(MFAdobeSignSigners s, int group, int order, bool noRouting, int authentication, params int[] contacts)
        {
            s.AddSigners(vault, Group(contacts), NameEmail, group == Signers ? 1 : 2, authentication, Phone, order, noRouting, "Code1234", "", group);
            return s;
        }

        [Fact]
        public void AddSignersRefusesIncompleteRecipients()
        {
            // The two contacts created here each lack one of the two properties: Frank has a name
            // but no email, and Gina has an email but no name.
            int noEmail = Create(101, 2, new() { [0] = "Frank", [1020] = "Frank" });
            int noName = Create(101, 2, new() { [0] = "Gina", [1021] = "gina@example.com" });
            // Returns the message of whatever AddSigners throws, using routing order 0, routing
            // enabled and an empty access code.
            string Refusal(int[] nameEmail, int authentication, params int[] contacts) => Assert.ThrowsAny<Exception>(() =>
                new MFAdobeSignSigners(new Configuration()).AddSigners(vault, Group(contacts), nameEmail, 1, authentication, Phone, 0, false, "", "", Signers)).Message;

            Assert.StartsWith("The document can't be sent for signing, because the alias for the name", Refusal(new[] { -1, 1021 }, 1, 1));
            Assert.StartsWith("The document can't be sent for signing, because the alias for the email", Refusal(new[] { 1020, -1 }, 1, 1));
            Assert.StartsWith($"The document can't be sent for signing, because the name of the recipient (ID = {noName})", Refusal(NameEmail, 1, noName));
            Assert.StartsWith($"The document can't be sent for signing, because the email of the recipient (ID = {noEmail})", Refusal(NameEmail, 1, noEmail));
            // Authentication 3 asks for a phone check, but contact 1 (Carol) has no phone.
            Assert.StartsWith("The document can't be sent for signing, because the country code of the recipient (ID = 1)", Refusal(NameEmail, 3, 1));
            // With no contacts the lookup is empty, which gives the no-recipient refusal.
            Assert.Equal("At least one recipient must be defined in document metadata.", Refusal(NameEmail, 1));
        }

        [Fact]
        public void RoutingOrderFollowsTheGroupsUnlessDisabled()
        {
            // Two adds Carol and Erin as Signers at group order 0, then the given contact as an
            // approver at group order 1.
            MFAdobeSignSigners Two(bool noRouting, int approver) => Add(Add(new MFAdobeSignSigners(new Configuration()), Signers, 0, noRouting, 1, 1, 3), Approvers, 1, noRouting, 1, approver);

            // With routing on, group orders 0 and 1 become the one-based strings "1" and "2" for
            // each member. With routing off, everyone gets "1".
            Assert.Equal(new[] { "1", "1", "2" }, Two(false, 2).Signers.Select(s => s.RoutingOrder));
            Assert.Equal(new[] { "1", "1", "1" }, Two(true, 2).Signers.Select(s => s.RoutingOrder));

            // The same person in two groups: in turn with routing, refused without it.
            Assert.Equal(3, Two(false, 1).Signers.Count);
            Assert.Equal("The document can't be sent for signing because a recipient (ID: 1) with same name and email exists in different recipients groups and routing is disabled.",
                Assert.Throws<InformationalException>(() => Two(true, 1)).Message);
        }

        [Fact]
        public void RecipientsSeeAndSignTheirDocuments()
        {
            // Creates one document (object type 0, class 1) holding three PDF files.
            int doc = Create(0, 1, new() { [0] = "Doc" }, "Service Agreement", "Price Appendix", "Notice");
            List<MFAdobeSignObjectFile> files = vault.ObjectFileOperations.GetFiles(new ObjVer { Type = 0, ID = doc }).Select(f => new MFAdobeSignObjectFile(f)).ToList();
            using MFAdobeSignDocumentsOutgoing docs = new MFAdobeSignDocumentsOutgoing(vault, files, Path.GetTempPath(), new Configuration());
            // Maps comma-separated file names to file IDs; an empty string gives an empty list,
            // and each name must match exactly one file.
            List<string> Ids(string names) => names.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(n => docs.MFDocs.Single(d => d.Name == n + ".pdf").FileID).ToList();
            List<ParticipantSetInfo> Sets(MFAdobeSignSigners s, string visible, string restricted, bool editing = false) =>
                s.ToAdobeSignSigners(docs, null, Ids(visible), Ids(restricted), new List<int> { Signers }, editing);
            string Refusal(MFAdobeSignSigners s, string visible, string restricted) => Assert.Throws<InformationalException>(() => Sets(s, visible, restricted)).Message;

            // Carol signs in the group that sees restricted documents, Dave approves with a phone check.
            MFAdobeSignSigners both = Add(Add(new MFAdobeSignSigners(new Configuration()), Signers, 0, false, 2, 1), Approvers, 1, false, 3, 2);
            List<ParticipantSetInfo> sets = Sets(both, "Service Agreement", "Price Appendix");
            // Carol sees two pages, the visible agreement plus the restricted appendix allowed to
            // Signers. Dave, an approver, sees only the one visible document. Phone info is null
            // for password authentication, so Carol's entry has no phone digits.
            Assert.Equal(new[] { "1 SIGNER carol@example.com PASSWORD Code1234 2", "2 APPROVER dave@example.com PHONE +358401234567 1" }, sets.Select(p =>
                $"{p.Order} {p.Role} {p.MemberInfos[0].Email} {p.MemberInfos[0].SecurityOption.AuthenticationMethod} {p.MemberInfos[0].SecurityOption.Password}" +
                $"{p.MemberInfos[0].SecurityOption.PhoneInfo?.CountryCode}{p.MemberInfos[0].SecurityOption.PhoneInfo?.Phone} {p.VisiblePages.Count}"));
            // When nothing is restricted, the first set has no VisiblePages list at all.
            Assert.Null(Sets(both, "Notice", "").First().VisiblePages);

            // A visible document without the recipient's tag; a restricted one with the tag of a recipient who can't see it; nothing to see.
            MFAdobeSignSigners approver = Add(new MFAdobeSignSigners(new Configuration()), Approvers, 0, false, 1, 2);
            // Notice is visible but lacks signature fields for these recipients, so building the
            // sets is refused.
            Assert.Equal("Some signature fields for the recipients are missing from document Notice.pdf.", Refusal(both, "Notice", "Service Agreement"));
            // Dave is not in Signers, yet the restricted appendix carries a signature field meant
            // for him.
            Assert.Equal("The restricted document Price Appendix.pdf has signature fields for recipients who are not allowed to see the document.",
                Refusal(approver, "Service Agreement", "Price Appendix"));
            // With nothing visible and the restricted appendix hidden from Dave, he would see no
            // document.
            Assert.Equal("Some of the recipients won't be able to see any of the documents assigned to them.", Refusal(approver, "", "Price Appendix"));
            // In editing mode the same inputs are accepted and give a single participant set.
            Assert.Single(Sets(approver, "Notice", "Price Appendix", editing: true));
        }

        [Fact]
        public async Task AccessCodesHaveEightCharactersWithDigitsAndBothCases()
        {
            // Looked up as a non-public instance method and invoked on a new, unconfigured
            // application.
            MethodInfo generate = typeof(VaultApplication).GetMethod("GenerateAccessCode", BindingFlags.NonPublic | BindingFlags.Instance);
            VaultApplication app = new VaultApplication();
            // The 3000 codes are generated on a worker task so that a generator that never ends
            // can be cut off by the timeout below.
            Task<List<string>> codes = Task.Run(() => Enumerable.Range(0, 3000).Select(_ => (string)generate.Invoke(app, null)).ToList());

            // Codes whose first characters are all of one kind must end too (about one in 250).
            Assert.Same(codes, await Task.WhenAny(codes, Task.Delay(TimeSpan.FromSeconds(30))));
            // Every code must be at least eight alphanumeric characters and contain a digit, an
            // uppercase and a lowercase letter.
            Assert.All(await codes, c => Assert.Matches("^(?=.*[0-9])(?=.*[A-Z])(?=.*[a-z])[0-9A-Za-z]{8,}$", c));
        }
    }
}
