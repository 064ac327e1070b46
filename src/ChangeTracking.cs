/*
 * Queues ELS data as timestamped XML messages, and when a message is taken off the queue it turns
 * the data into SBR payloads through a caller-supplied conversion delegate. It compares those
 * payloads with the ones kept from the previous message. Each difference is sorted into new,
 * deleted or changed entries and enriched with ELS tags and form labels looked up through a second
 * delegate. The result is appended as one ChangeDetails record to a bounded history. The previous
 * payloads and their per-form ContextStructureList map are the state carried between calls, so
 * each comparison is against the last message TrackChanges handled.
 */
using MessageQueueBase;
using MessageQueueFileBased;
using SBRComparator;
using SBRLibrary;
using SBRMapping;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace SBRLodge_Service
{
    /// <summary>
    /// A class to keep track of the changes made in the els data
    /// </summary>
    public class ChangeTracking
    {
        /// <summary>
        /// Both AddELSChanges and GetElsChanges go through the queue opened under this name.
        /// </summary>
        private const string ElsChangesMessageQueueName = "ElsChangesQueue";
        /// <summary>
        /// Default wait, in milliseconds, for GetElsChanges; TrackChanges passes its own wait
        /// instead.
        /// </summary>
        public const int MessageQueueCheckInterval = 1000;

        private MessageQueueBase.MessageQueueBase messageQueue;
       
        /// <summary>
        /// Latest payloads produced by the conversion delegate in GetChanges; TrackChanges copies
        /// this into prevSBRPayloads once the message is handled.
        /// </summary>
        private XElement sbrPayloads;

        /// <summary>
        /// Baseline for the next comparison. It is null until the first message is handled, and
        /// GetChanges then compares against an empty Payloads element. Being public, a value set
        /// from outside becomes the next baseline.
        /// </summary>
        public XElement prevSBRPayloads;
        //  A collection of the most current and previous ContextStructureList
        private Dictionary<string, ContextStructureList> prevContextStructureLists;

        private SbrComparator sbrComparator;

        /// <summary>
        /// Oldest record first, since CheckChangeListSize removes from index 0.
        /// </summary>
        public List<ChangeDetails> ChangeHistory = new List<ChangeDetails>();

        /// <summary>
        /// Maximum number of Change Details to keep track in ChangeHistory collection
        /// </summary>
        public int MaxChangeHistorySize = 10;

        /// <summary>
        /// Sets up the file-based queue under the fixed name and marks it active before any send or
        /// receive can run.
        /// </summary>
        public ChangeTracking()
        {
            messageQueue = new MessageQueueFileBased.MessageQueueFileBased(string.Empty, string.Empty);
            messageQueue.QueueName = ElsChangesMessageQueueName;
            messageQueue.Active = true;
            sbrComparator = new SbrComparator();
        }

        /// <summary>
        /// add elsData to ChangeTracking MessageQueue 
        /// </summary>
        /// <param name="elsData"></param>
        public bool AddELSChanges(string elsData)
        {
            // The ELS text is wrapped with the current local time; GetElsChanges later reads only
            // the ElsData child back out.
            XElement elsChange = GetElsChangeXml(elsData);
            // Returns whatever the queue's Send reports; no headers or label are attached.
            return this.messageQueue.Send(elsChange.ToString(), new NameValueCollection(), string.Empty);
        }

        /// <summary>
        /// Create ElsChange xml data
        /// </summary>
        /// <param name="elsData"></param>
        /// <returns></returns>
        private XElement GetElsChangeXml(string elsData)
        {
            // XElement escapes the ELS text, so markup characters in it come back unchanged from
            // ElsData.Value.
            return new XElement("ElsChange", new XElement("DateTime", DateTime.Now),
                                             new XElement("ElsData", elsData));
        }

        /// <summary>
        /// delegate for ELStoXBRL method from BusinessFrontEndClient
        /// </summary>
        /// <param name="elsData"></param>
        /// <param name="preLodge"></param>
        /// <param name="sbrValidationErrors"></param>
        /// <param name="saveToFile"></param>
        /// <param name="validateSchema"></param>
        /// <param name="dontUseXWand"></param>
        /// <returns></returns>
        public delegate XElement ELSToXBRDelegate(string elsData, bool preLodge, out List<ValidationError> sbrValidationErrors, bool saveToFile, bool validateSchema,
                                                    bool dontUseXWand,out int? year,out string requestType, string agentABN);

        /// <summary>
        /// delegate for BusinessFrontEndClient.GetElsDetails method
        /// </summary>
        /// <param name="contextStructureList"></param>
        /// <param name="formType"></param>
        /// <param name="contextRef"></param>
        /// <param name="elementName"></param>
        /// <param name="standaloneSchedule"></param>
        /// <param name="ElsTag"></param>
        /// <param name="formLabel"></param>
        public delegate void GetElsDetailsDelegate(ContextStructureList contextStructureList, string formType, string contextRef,
                                                        string elementName, bool standaloneSchedule, out string ElsTag, out string formLabel);

        /// <summary>
        /// track changes to els data
        /// </summary>
        /// <param name="waitTimeInMs"></param>
        /// <returns>
        /// true if there are changes made and logged changes false otherwise
        /// </returns>
        public bool TrackChanges(ELSToXBRDelegate elstoXbrlFunc,GetElsDetailsDelegate getElsDetailsFunc, int waitTimeInMs,bool standaloneSchedule)
        {
            // An empty string means nothing arrived within the wait; all state is then left
            // untouched and false is returned.
            string elsChanges = GetElsChanges(waitTimeInMs);
            bool changesDetected = false;

            if (!string.IsNullOrEmpty(elsChanges))
            {
                // Each LF is turned into CRLF before conversion. GetChanges also replaces
                // sbrPayloads, which the next line reads, so this order matters.
                SbrComparisonErrorList changes = GetChanges(elsChanges.Replace("\n", "\r\n"),elstoXbrlFunc);
                // Built from the new payloads. It supplies the after-change tags now and becomes
                // prevContextStructureLists for the next call.
                Dictionary<string, ContextStructureList> currentContextStructureLists = GetContextStructureList(sbrPayloads);
                // Here this is null only when elstoXbrlFunc is null. Any non-null list, even one
                // with no entries, adds a record and makes the method return true.
                if(changes!=null)
                {
                     // Trimmed before the add below, so the history stays within
                     // MaxChangeHistorySize.
                     CheckChangeListSize();
                    ChangeDetails changeDetails = new ChangeDetails();
                    foreach (SBRComparisonError error in changes)
                    {
                        string ElsTagBeforeChange = string.Empty;
                        string ElsTagAfterChange = string.Empty;
                        string formLabelBeforeChange = string.Empty;
                        string formLabelAfterChange = string.Empty;
                        if(getElsDetailsFunc!=null)
                        {
                            ContextStructureList contextStructureList;
                            // Side A is the previous payload, so its tag comes from the map saved
                            // on the last call. On the first call that map is null and the before
                            // values stay empty.
                            if (!string.IsNullOrEmpty(error.SbrValues.FormTypeA) && prevContextStructureLists != null && prevContextStructureLists.ContainsKey(error.SbrValues.FormTypeA))
                            {
                                contextStructureList = prevContextStructureLists[error.SbrValues.FormTypeA];
                                getElsDetailsFunc(contextStructureList, error.SbrValues.FormTypeA, error.SbrValues.ContextReferenceA, error.SbrValues.LocalName, standaloneSchedule, out ElsTagBeforeChange, out formLabelBeforeChange);
                            }

                            // Side B is the current payload. Errors whose form type is empty or
                            // absent from a map keep empty tag and label strings.
                            if (!string.IsNullOrEmpty(error.SbrValues.FormTypeB) && currentContextStructureLists.ContainsKey(error.SbrValues.FormTypeB))
                            {
                                contextStructureList = currentContextStructureLists[error.SbrValues.FormTypeB];
                                getElsDetailsFunc(contextStructureList, error.SbrValues.FormTypeB, error.SbrValues.ContextReferenceB, error.SbrValues.LocalName, standaloneSchedule, out ElsTagAfterChange, out formLabelAfterChange);
                            }
                        }

                        SBRComparisonErrorFlatFormat errorFlatFormat = new SBRComparisonErrorFlatFormat(error);
                        errorFlatFormat.ELSTagA = ElsTagBeforeChange;
                        errorFlatFormat.ELSTagB = ElsTagAfterChange;
                        errorFlatFormat.FormLabelA = formLabelBeforeChange;
                        errorFlatFormat.FormLabelB = formLabelAfterChange;

                        // A whole-element difference is split by side. Missing from the previous
                        // payloads (A) means the element is new; otherwise it existed before and
                        // is gone now. Every other comparison error type counts as a changed
                        // value.
                        if (error.ComparisonErrorType == ComparisonErrorType.SbrElement)
                        {
                            if (error.MissingInA)
                                changeDetails.NewList.Add(errorFlatFormat);

                            else
                                changeDetails.DeletedList.Add(errorFlatFormat);
                        }

                        else
                        {
                            changeDetails.ChangesList.Add(errorFlatFormat);
                        }
                    }

                    changeDetails.LogTime = DateTime.Now;
                    this.ChangeHistory.Add(changeDetails);

                    changesDetected = true;
                }

                // Set the current contextStructureLists and SBRPayloads as the prevContextStructureLists and prevSBRPayloads
                this.prevSBRPayloads = this.sbrPayloads;
                // This runs for every received message, whether or not a list came back, so the
                // next message is compared with this one.
                this.prevContextStructureLists = currentContextStructureLists;
            }

            return changesDetected;
        }

        /// <summary>
        /// A collection of the latest version of the ContextStructureList per document using the FormType as the key
        /// </summary>
        /// <param name="sbrPayloads"></param>
        /// <returns></returns>
        private Dictionary<string, ContextStructureList> GetContextStructureList(XElement sbrPayloads)
        {
            // Keys are form types taken from each instance's schemaRef. A payload without one is
            // stored under the empty key, which TrackChanges never looks up.
            Dictionary<string, ContextStructureList> contextStructureLists = new Dictionary<string, ContextStructureList>();

            if (sbrPayloads != null)
            {
                // Each child of the root is one payload, and its first child element is taken as
                // the instance.
                foreach (XElement sbrPayload in sbrPayloads.Elements())
                {
                    XElement instance = sbrPayload.Elements().FirstOrDefault();
                    if (instance != null)
                    {
                        ContextStructureList  currentContextStructureList = new ContextStructureList(instance);
                        XElement schemaRef = instance.Elements().FirstOrDefault(i => i.Name.LocalName == "schemaRef");

                        string formType;
                        // The form type comes from the second attribute of schemaRef read as a
                        // path: its file name up to the first dot. For example, forms/abc.0001.xsd
                        // gives abc.
                        if (schemaRef != null)
                            formType = Path.GetFileName(schemaRef.Attributes().ToArray()[1].Value).Split(new[] { '.' })[0];

                        else
                            formType = string.Empty;

                        // When two payloads share a form type, the later one replaces the earlier,
                        // so the map holds the last payload per form.
                        if (!contextStructureLists.ContainsKey(formType))
                            contextStructureLists.Add(formType, currentContextStructureList);

                        else
                            contextStructureLists[formType] = currentContextStructureList;
                    }
                }
            }

            return contextStructureLists;
        }

        /// <summary>
        /// Ensure that the history does not go beyond the MaxChangeHistorySize
        /// </summary>
        private void CheckChangeListSize()
        {
            // Removes at most one entry per call. With the default of 10 and ten stored records,
            // the oldest goes before the eleventh is added. The Count > 0 test stops RemoveAt on
            // an empty list when the limit is zero or negative.
            if (ChangeHistory.Count >= MaxChangeHistorySize && ChangeHistory.Count > 0)
                ChangeHistory.RemoveAt(0);
        }

        /// <summary>
        /// Compares els values with prevSBRPayloads if els has changes since the last GetChanges call
        /// the sbrComparator error list contains the changes between els and prevSBRPayloads and
        /// prevSBRPayloads is set to the latest sbrPayloads from els
        /// </summary>
        /// <param name="els"></param>
        /// <returns></returns>
        private SbrComparisonErrorList GetChanges(string els,ELSToXBRDelegate elstoXbrlFunc)
        {
            // Stays null when the text is empty or no converter is given, and TrackChanges then
            // records nothing.
            SbrComparisonErrorList sbrComparisonErrorList = null;
  
            if (!string.IsNullOrEmpty(els))
            {
                if (elstoXbrlFunc != null)
                {
                    List<ValidationError> sbrValidationErrors;
                    int? year = null;
                    string requestType;
                    // The conversion is asked for a non-prelodge payload without file output or
                    // schema validation; the returned year and request type are not used here.
                    sbrPayloads = elstoXbrlFunc.Invoke(els, preLodge: false, sbrValidationErrors: out sbrValidationErrors,
                                    saveToFile: false, validateSchema: false, dontUseXWand: false, year: out year, requestType: out requestType, agentABN: string.Empty);

                    // Any validation error aborts the comparison, using the first error's most
                    // detailed available text. The exception leaves the baseline and the history
                    // as they were, though sbrPayloads already holds the new result.
                    if (sbrValidationErrors.Count > 0)
                    {
                        string description;
                        if (sbrValidationErrors[0].ParameterisedDetailedDescription != null)
                            description = sbrValidationErrors[0].ParameterisedDetailedDescription;

                        else if (sbrValidationErrors[0].ParameterisedShortDescription != null)
                            description = sbrValidationErrors[0].ParameterisedShortDescription;

                        else
                            description = sbrValidationErrors[0].ShortDescription;

                        throw new Exception("Error creating payload:" + "\r\n" + description);
                    }

                    // prevSBRPayloads won't be null from the 2nd run 
                    if (prevSBRPayloads == null)
                        prevSBRPayloads = new XElement("Payloads");

                    // The previous payloads load as document A and the new ones as document B,
                    // which is what makes MissingInA mean new in TrackChanges.
                    sbrComparator.LoadStringData(prevSBRPayloads.ToString(), sbrPayloads.ToString());
                    sbrComparator.CompareDocuments();

                    sbrComparisonErrorList = sbrComparator.ErrorList;


                }
                    
            }

            return sbrComparisonErrorList;
        }


        /// <summary>
        /// Get Els changes
        /// </summary>
        /// <returns></returns>
        private string GetElsChanges(int waitTimeInMs = MessageQueueCheckInterval)
        {
            // Waits up to waitTimeInMs for one message; a null or empty result means nothing
            // arrived.
            string elsChanges = messageQueue.Receive(waitTimeInMs);

            if (!string.IsNullOrEmpty(elsChanges))
            {
                // Messages are read as the ElsChange XML written by AddELSChanges; text that is
                // not XML makes Parse throw out through TrackChanges.
                XElement elsChange = XElement.Parse(elsChanges);
                // A message without an ElsData child is treated like no message.
                if (elsChange.Element("ElsData") != null)
                    return elsChange.Element("ElsData").Value;

                else
                    return string.Empty;
            }

            else
                return string.Empty;
        }
    }


    /// <summary>
    /// Holds the same log time and counts as ChangeDetails, without the lists of flattened errors.
    /// </summary>
    public class ChangeDetailsSimplified
    {
        public DateTime LogTime { get; set; }
        public int NewCount { get; set; }
        public int DeletedCount { get; set; }
        public int ChangesCount { get; set; }
    }

    /// <summary>
    /// Class to store the results in Sbr Comparison error formatted as SBR element changes
    /// and other non SBR element changes
    /// </summary>
    public class ChangeDetails
    {
        public DateTime LogTime { get; set; }
        /// <summary>
        /// The counts are read live from the lists, so they always match what the lists hold.
        /// </summary>
        public int NewCount
        {
            get { return this.NewList.Count; }
        }
        public int DeletedCount
        {
            get { return this.DeletedList.Count; }
        }
        public int ChangesCount
        {
            get { return this.ChangesList.Count; }
        }
        /// <summary>
        /// Each list starts empty from the constructor; TrackChanges adds one entry per comparison
        /// error.
        /// </summary>
        public List<SBRComparisonErrorFlatFormat> NewList { get; set; }
        public List<SBRComparisonErrorFlatFormat> DeletedList { get; set; }
        public List<SBRComparisonErrorFlatFormat> ChangesList { get; set; }

        public ChangeDetails()
        {
            this.NewList = new List<SBRComparisonErrorFlatFormat>();
            this.DeletedList = new List<SBRComparisonErrorFlatFormat>();
            this.ChangesList = new List<SBRComparisonErrorFlatFormat>();
        }
    }

}
