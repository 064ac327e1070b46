/*
 * Checks three parts of change tracking. The file-based queue gives messages oldest first and
 * waits up to a timeout before answering empty. SbrComparator matches the facts of two XBRL
 * instances by element, context content and tuple occurrence, not by context id. SBRLodgeService
 * queues ELS texts with AddELSChanges, and each TrackChanges call compares one text with the one
 * before and records its new, deleted and changed items. ElsDetails plays the host's callback,
 * giving each item its ELS tag and form label.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using SBRComparator;
using SBRLibrary;
using Xunit;

namespace SBRLodge_Service.Tests
{
    public class ChangeTrackingTests
    {
        private static string Instance(string facts, string contexts = null)
        {
            // Every instance names the iitr lodge schema, which the comparator reports as the form
            // type. By default it has the contexts RP, with no segment, and INC, with the Salary
            // member.
            return "<xbrli:xbrl xmlns:xbrli='http://www.xbrl.org/2003/instance' xmlns:link='http://www.xbrl.org/2003/linkbase'"
                + " xmlns:xlink='http://www.w3.org/1999/xlink' xmlns:xbrldi='http://xbrl.org/2006/xbrldi' xmlns:t='urn:test'>"
                + "<link:schemaRef xlink:type='simple' xlink:href='http://sbr.gov.au/iitr/iitr.0005.lodge.request.xsd'/>"
                + (contexts ?? Context("RP", "") + Context("INC", "<xbrldi:explicitMember dimension='t:Kind'>t:Salary</xbrldi:explicitMember>"))
                + facts + "</xbrli:xbrl>";
        }

        private static string Context(string id, string members)
        {
            // All contexts share the TFN entity and the 2023–24 period, so two contexts differ
            // only by their segment members.
            return "<xbrli:context id='" + id + "'><xbrli:entity><xbrli:identifier scheme='http://www.ato.gov.au/tfn'>123456782</xbrli:identifier>"
                + (members == "" ? "" : "<xbrli:segment>" + members + "</xbrli:segment>")
                + "</xbrli:entity><xbrli:period><xbrli:startDate>2023-07-01</xbrli:startDate><xbrli:endDate>2024-06-30</xbrli:endDate></xbrli:period></xbrli:context>";
        }

        private static string Payloads(string instance)
        {
            // Wraps an instance in Payloads. The first comparison loads side A wrapped and side B
            // bare.
            return "<Payloads><Payload>" + instance + "</Payload></Payloads>";
        }

        // A queue named name, under DataDir, emptied.
        private static MessageQueueFileBased.MessageQueueFileBased Queue(string name)
        {
            TestHost.SetOptions();
            // Deleted first so that no message left by an earlier run can be received.
            string folder = Path.Combine(Common.CommonUtils.GetRegistryKeyValue("DataDir"), name);
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
            return new MessageQueueFileBased.MessageQueueFileBased(string.Empty, name) { Active = true };
        }

        [Fact]
        public void QueueGivesMessagesOldestFirst()
        {
            var queue = Queue("QueueTestOrder");
            for (int i = 0; i < 5; i++)
                Assert.True(queue.Send("message " + i, null, ""));

            // Five messages, six receives with no wait: the sixth finds the queue empty and gives
            // an empty string.
            var received = Enumerable.Range(0, 6).Select(i => queue.Receive(0)).ToList();

            Assert.Equal(Enumerable.Range(0, 5).Select(i => "message " + i).Concat(new[] { "" }), received);
        }

        [Fact]
        public void ReceiveWaitsForAMessageThenGivesEmpty()
        {
            var queue = Queue("QueueTestWait");
            var watch = Stopwatch.StartNew();
            Assert.Equal("", queue.Receive(300));
            Assert.True(watch.ElapsedMilliseconds >= 280);

            // Another thread sends after 100 ms, well inside the 5000 ms wait, so Receive gives
            // the late message rather than empty.
            var later = new System.Threading.Thread(() => { System.Threading.Thread.Sleep(100); queue.Send("late", null, ""); });
            later.Start();
            Assert.Equal("late", queue.Receive(5000));
        }

        [Fact]
        public void ComparatorListsChangedNewAndDeletedFacts()
        {
            string before = Instance("<t:Name contextRef='RP'>Smith</t:Name><t:Salary contextRef='INC' unitRef='AUD' decimals='0'>100</t:Salary>"
                + "<t:Tax contextRef='RP' unitRef='AUD' decimals='0'>20</t:Tax><t:Gift contextRef='RP' unitRef='AUD' decimals='0'>5</t:Gift>");
            // Contexts renumbered and reordered, Name unchanged, Salary the same number, Tax
            // changed, Gift removed, Interest added.
            string after = Instance("<t:Name contextRef='C2'>Smith</t:Name><t:Salary contextRef='C1' unitRef='AUD' decimals='0'>100.00</t:Salary>"
                + "<t:Tax contextRef='C2' unitRef='AUD' decimals='0'>25</t:Tax><t:Interest contextRef='C1' unitRef='AUD' decimals='0'>7</t:Interest>",
                Context("C1", "<xbrldi:explicitMember dimension='t:Kind'>t:Salary</xbrldi:explicitMember>") + Context("C2", ""));
            var comparator = new SbrComparator();

            comparator.LoadStringData(Payloads(before), after);
            comparator.CompareDocuments();

            // Name matches across RP and C2 because neither has a segment, and Salary matches
            // because 100 and 100.00 are the same number. Only Tax, Gift and Interest differ.
            Assert.Equal(3, comparator.ErrorList.Count);
            var changed = comparator.ErrorList.Single(e => e.ComparisonErrorType == ComparisonErrorType.SbrValue);
            // A changed value has both sides: the form type from the schema and each side's own
            // context id, RP before and C2 after.
            Assert.Equal(new[] { "Tax", "iitr", "iitr", "RP", "C2" },
                new[] { changed.SbrValues.LocalName, changed.SbrValues.FormTypeA, changed.SbrValues.FormTypeB, changed.SbrValues.ContextReferenceA, changed.SbrValues.ContextReferenceB });
            var added = comparator.ErrorList.Single(e => e.ComparisonErrorType == ComparisonErrorType.SbrElement && e.MissingInA);
            // A fact only in B is MissingInA and has nothing of side A.
            Assert.Equal(new[] { "Interest", null, "iitr", null, "C1" },
                new[] { added.SbrValues.LocalName, added.SbrValues.FormTypeA, added.SbrValues.FormTypeB, added.SbrValues.ContextReferenceA, added.SbrValues.ContextReferenceB });
            var deleted = comparator.ErrorList.Single(e => e.ComparisonErrorType == ComparisonErrorType.SbrElement && !e.MissingInA);
            // A fact only in A has MissingInA false and nothing of side B.
            Assert.Equal(new[] { "Gift", "iitr", null, "RP", null },
                new[] { deleted.SbrValues.LocalName, deleted.SbrValues.FormTypeA, deleted.SbrValues.FormTypeB, deleted.SbrValues.ContextReferenceA, deleted.SbrValues.ContextReferenceB });

            comparator.LoadStringData(after, after);
            comparator.CompareDocuments();
            Assert.Empty(comparator.ErrorList);
        }

        [Fact]
        public void ComparatorMatchesFactsByContextMembersAndTupleOccurrence()
        {
            string contexts = Context("RP", "") + Context("INC", "<xbrldi:explicitMember dimension='t:Kind'>t:Salary</xbrldi:explicitMember>")
                + Context("BUS", "<xbrldi:explicitMember dimension='t:Kind'>t:Business</xbrldi:explicitMember>");
            // The two Amounts are told apart only by the Kind member of INC and BUS. The two Payer
            // tuples share the Abn context and differ only by occurrence.
            string before = Instance("<t:Amount contextRef='INC'>1</t:Amount><t:Amount contextRef='BUS'>2</t:Amount>"
                + "<t:Payer><t:Abn contextRef='RP'>111</t:Abn></t:Payer><t:Payer><t:Abn contextRef='RP'>222</t:Abn></t:Payer>", contexts);
            string after = Instance("<t:Amount contextRef='INC'>1</t:Amount><t:Amount contextRef='BUS'>3</t:Amount>"
                + "<t:Payer><t:Abn contextRef='RP'>111</t:Abn></t:Payer>", contexts);
            var comparator = new SbrComparator();

            comparator.LoadStringData(before, after);
            comparator.CompareDocuments();

            // The INC Amount matches and BUS goes from 2 to 3. The first Payer matches the first,
            // so the only loss is the second Payer's Abn, missing in B.
            Assert.Equal(2, comparator.ErrorList.Count);
            Assert.Equal("BUS", comparator.ErrorList.Single(e => e.ComparisonErrorType == ComparisonErrorType.SbrValue).SbrValues.ContextReferenceB);
            var deleted = comparator.ErrorList.Single(e => e.ComparisonErrorType == ComparisonErrorType.SbrElement);
            Assert.Equal("Abn", deleted.SbrValues.LocalName);
            Assert.False(deleted.MissingInA);
        }

        // The host's part: the ELS tag from the form's mapping template, the label from the
        // context, which must be one of the side's own.
        private static void ElsDetails(ContextStructureList contexts, string formType, string contextRef, string elementName, bool standaloneSchedule,
            out string elsTag, out string formLabel)
        {
            var templates = new SBRMapping.MappingHelper().MappingHelperService;
            templates.sTemplateYear = "2024";
            // The Item whose name ends in :elementName gives its els attribute as the tag. First
            // throws if the 2024 template of the form has no such item.
            elsTag = (string)XElement.Parse(templates.GetMappingTemplateFromResourceFile(formType.ToUpper())).Descendants("Item")
                .First(i => ((string)i.Attribute("name")).EndsWith(":" + elementName)).Attribute("els");
            // Single throws unless exactly one context of this side has contextRef as its label,
            // so a reference to the other side's context fails.
            formLabel = formType + " " + contexts.Single(c => c.Label == contextRef).Label;
        }

        [Fact]
        public void TrackChangesRecordsTheChangedNewAndDeletedItemsOfAnEls()
        {
            // The queue is the folder ElsChangesQueue under DataDir.
            TestHost.SetOptions();
            string queueFolder = Path.Combine(Common.CommonUtils.GetRegistryKeyValue("DataDir"), "ElsChangesQueue");
            if (Directory.Exists(queueFolder))
                Directory.Delete(queueFolder, true);
            var service = new SBRLodgeService(false, TestHost.Folder);
            // Both ELS texts open with this header; ^015 holds the TFN.
            const string header = "^AWREI\r\n^ABB2024\r\n^ARA01072023\r\n^ARB30062024\r\n^015123456782\r\n";

            var watch = Stopwatch.StartNew();
            // The queue is empty, so TrackChanges waits the whole 300 ms, returns false and
            // records nothing.
            Assert.False(service.TrackChanges(ElsDetails, 300, false));
            Assert.True(watch.ElapsedMilliseconds >= 280);
            Assert.Empty(service.ChangeTracking.ChangeHistory);

            Assert.True(service.AddELSChanges(header + "^ABQ15031980\r\n^00185000\r\n^ZZZ\r\n"));
            Assert.True(service.AddELSChanges(header + "^00186000\r\n^003120\r\n^ZZZ\r\n"));
            // Each call takes one queued text, so two calls succeed and the third, with no wait,
            // finds none.
            Assert.True(service.TrackChanges(ElsDetails, 300, false));
            Assert.True(service.TrackChanges(ElsDetails, 300, false));
            Assert.False(service.TrackChanges(ElsDetails, 0, false));

            Assert.Equal(2, service.ChangeTracking.ChangeHistory.Count);
            // The first change is compared with nothing: all of its items are new.
            Assert.Equal(new[] { "015", "ABQ", "001" }, service.ChangeTracking.ChangeHistory[0].NewList.Select(i => i.ELSTagB));
            // The second text drops ^ABQ, adds ^003 and changes ^001 from 85000 to 86000.
            // ElsDetails labels each item iitr RP1.
            var last = service.ChangeTracking.ChangeHistory[1];
            Assert.Equal("003 iitr RP1", last.NewList.Single().ELSTagB + " " + last.NewList.Single().FormLabelB);
            Assert.Equal("ABQ iitr RP1", last.DeletedList.Single().ELSTagA + " " + last.DeletedList.Single().FormLabelA);
            Assert.Equal("001 001", last.ChangesList.Single().ELSTagA + " " + last.ChangesList.Single().ELSTagB);
        }
    }
}
