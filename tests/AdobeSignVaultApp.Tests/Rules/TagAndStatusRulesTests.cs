/*
 * These are unit tests of static helpers, with no host or vault involved. They cover building and
 * matching signature placeholders per kind and index, and sorting Adobe agreement status strings
 * into editing, sent, completed and failed groups. They also check picking dates and the decline
 * comment from an event list, and mapping a participant role to the agreement status that waits on
 * it.
 */
using System;
using System.Collections.Generic;
using AdobeSignVaultApp;
using IO.Swagger.model.agreements;
using Xunit;

namespace AdobeSignVaultApp.Tests.Rules
{
    public class TagAndStatusRulesTests
    {
        [Fact]
        public void PlaceholdersAreBuiltAndMatchedPerKind()
        {
            // The recipient index appears as "signer3" inside the placeholder text.
            Assert.Equal("{{Sig_es_:signer3:signature}}", MFTags.SignaturePlaceholder(3));
            // Each placeholder kind must match its own built text, tested here at indexes 12, 1
            // and 9999.
            Assert.True(MFTags.MatchSignaturePlaceholder(MFTags.SignaturePlaceholder(12)));
            Assert.True(MFTags.MatchSignatureBlockPlaceholder(MFTags.SignatureBlockPlaceholder(1)));
            Assert.True(MFTags.MatchDigitalSignaturePlaceholder(MFTags.DigitalSignaturePlaceholder(9999)));

            // A tag of another kind, a non-numeric index or an index past 9999 is no match.
            Assert.False(MFTags.MatchSignaturePlaceholder(MFTags.SignatureBlockPlaceholder(1)));
            Assert.False(MFTags.MatchSignaturePlaceholder("{{Sig_es_:signerX:signature}}"));
            // Index 10000 is past the accepted range, so it does not match even though it is
            // numeric.
            Assert.False(MFTags.MatchSignaturePlaceholder("{{Sig_es_:signer10000:signature}}"));
            // Building a placeholder past 9999 throws rather than producing text that would not
            // match.
            Assert.Throws<InformationalException>(() => MFTags.SignaturePlaceholder(10000));
        }

        /// <summary>
        /// Each row is true in exactly one of the four groups.
        /// </summary>
        [Theory]
        [InlineData("DRAFT", true, false, false, false)]
        [InlineData("AUTHORING", true, false, false, false)]
        [InlineData("OUT_FOR_SIGNATURE", false, true, false, false)]
        [InlineData("OUT_FOR_APPROVAL", false, true, false, false)]
        [InlineData("SIGNED", false, false, true, false)]
        [InlineData("APPROVED", false, false, true, false)]
        [InlineData("CANCELLED", false, false, false, true)]
        [InlineData("EXPIRED", false, false, false, true)]
        public void AgreementStatusesFallIntoOneGroup(string status, bool editing, bool sent, bool completed, bool failed)
        {
            Assert.Equal(editing, MFAdobeSign.Editing(status));
            Assert.Equal(sent, MFAdobeSign.Sent(status));
            Assert.Equal(completed, MFAdobeSign.Completed(status));
            Assert.Equal(failed, MFAdobeSign.Failed(status));
        }

        [Fact]
        public void EventDatesAndCommentComeFromTheRightEvents()
        {
            // The events are listed out of time order: the decline at +2h comes after the second
            // signing at +3h.
            DateTime created = new DateTime(2026, 1, 1, 8, 0, 0);
            var events = new AgreementEventList
            {
                Events = new List<AgreementEvent>
                {
                    new AgreementEvent { Type = AgreementEvent.TypeEnum.CREATED, Date = created },
                    new AgreementEvent { Type = AgreementEvent.TypeEnum.ESIGN, Date = created.AddHours(1), ParticipantId = "p1" },
                    new AgreementEvent { Type = AgreementEvent.TypeEnum.ESIGN, Date = created.AddHours(3), ParticipantId = "p2" },
                    new AgreementEvent { Type = AgreementEvent.TypeEnum.DECLINE, Date = created.AddHours(2), ParticipantId = "p3", Comment = "Wrong amount" },
                }
            };

            // The latest signing and the latest failure count; the first failure gives the comment.
            Assert.Equal(created.AddHours(3), MFAdobeSign.CompletedDate(events));
            // Only one decline exists, so its time of +2h is the failed date.
            Assert.Equal(created.AddHours(2), MFAdobeSign.FailedDate(events));
            // The comment is taken from the decline event.
            Assert.Equal("Wrong amount", MFAdobeSign.FailedComment(events));
            // Filtering by participant p1 leaves only its signing at +1h, not the later one at
            // +3h.
            Assert.Equal(created.AddHours(1), MFAdobeSign.CompletedDate(events, "p1", null));
            // An empty event list gives null rather than a default date.
            Assert.Null(MFAdobeSign.CompletedDate(new AgreementEventList { Events = new List<AgreementEvent>() }));
        }

        [Fact]
        public void ParticipantRolesMapToTheStatusTheyWaitFor()
        {
            Assert.Equal(AgreementInfo.StatusEnum.OUT_FOR_SIGNATURE, MFAdobeSign.RoleToStatus(ParticipantSetInfo.RoleEnum.SIGNER));
            // DELEGATETOSIGNER waits on the same status as SIGNER.
            Assert.Equal(AgreementInfo.StatusEnum.OUT_FOR_SIGNATURE, MFAdobeSign.RoleToStatus(ParticipantSetInfo.RoleEnum.DELEGATETOSIGNER));
            Assert.Equal(AgreementInfo.StatusEnum.OUT_FOR_APPROVAL, MFAdobeSign.RoleToStatus(ParticipantSetInfo.RoleEnum.APPROVER));
            Assert.Equal(AgreementInfo.StatusEnum.OUT_FOR_ACCEPTANCE, MFAdobeSign.RoleToStatus(ParticipantSetInfo.RoleEnum.ACCEPTER));
            Assert.Equal(AgreementInfo.StatusEnum.OUT_FOR_FORM_FILLING, MFAdobeSign.RoleToStatus(ParticipantSetInfo.RoleEnum.FORMFILLER));
            Assert.Equal(AgreementInfo.StatusEnum.OUT_FOR_DELIVERY, MFAdobeSign.RoleToStatus(ParticipantSetInfo.RoleEnum.DELIVERRECIPIENT));
            // A null role gives a null status.
            Assert.Null(MFAdobeSign.RoleToStatus(null));
        }
    }
}
