/*
 * Loads a message-structure CSV into a list of element descriptions. Each row becomes a
 * MessageStructure whose context setter splits bracketed conditions from the context and derives
 * flattened forms with and without the period type. The list constructor keeps only fact and
 * context rows and links each to its heading and tuple ancestors. It also patches some ELS tags
 * and contexts and fills missing ELS tags from the alias digits. Several properties exist twice so
 * one value can be read under either of two column header spellings.
 */
using System;
using System.Collections.Generic;
using LINQtoCSV;
using System.Text.RegularExpressions;

namespace SBRLodge_Service
{
    // held deserialised content of message structure CSV file

    [Serializable]
    public class MessageStructure
    {
        /// <summary>
        /// Working context. ParseContext flattens it when it has no brackets and otherwise leaves
        /// it as given.
        /// </summary>
        private string _context = "";
        /// <summary>
        /// Unmodified copy of the last context set. Period-type stripping reads this copy, so the
        /// flattening of _context cannot affect it.
        /// </summary>
        private string _orgContext = "";
        private string _periodType = "";

        [CsvColumn(Name = "Seq Num")]
        public string SeqNum
        {
            get;
            set;
        }

        /// <summary>
        /// Second header spelling for SeqNum. XmlIgnore keeps it out of XML serialization, so the
        /// value is written only once.
        /// </summary>
        [CsvColumn(Name = "Seq Number")]
        [System.Xml.Serialization.XmlIgnore]
        public string SeqNum2
        {
            get { return SeqNum; }
            set { SeqNum = value; }
        }

        [CsvColumn(Name = "Parent Seq Num")]
        public string ParentSeqNum
        {
            get;
            set;
        }

        [CsvColumn(Name = "Parent Seq Number")]
        [System.Xml.Serialization.XmlIgnore]
        public string ParentSeqNum2
        {
            get { return ParentSeqNum; }
            set { ParentSeqNum = value; }
        }

        [CsvColumn(Name = "Alias")]
        public string Alias
        {
            get;
            set;
        }

        /// <summary>
        /// Element Id and Alias share one value, so a row that carries both columns keeps only one
        /// of them.
        /// </summary>
        [CsvColumn(Name = "Element Id")]
        public string ElementId
        {
            get { return Alias; }
            set { Alias = value; }
        }

        [CsvColumn(Name = "Element Type")]
        public string ElementType
        {
            get;
            set;
        }

        [CsvColumn(Name = "Label")]
        public string Label
        {
            get;
            set;
        }

        [CsvColumn(Name = "ELS Tag")]
        public string ELSTag
        {
            get;
            set;
        }

        /// <summary>
        /// SourceId feeds the same ELS tag. Unlike the sequence aliases it has no XmlIgnore, so it
        /// is also written when the object is serialized.
        /// </summary>
        [CsvColumn(Name = "SourceId")]
        public string ELSTag2
        {
            get { return ELSTag; }
            set { ELSTag = value; }
        }

        [CsvColumn(Name = "Legal Reference")]
        public string LegalReference
        {
            get;
            set;
        }

        [CsvColumn(Name = "Min")]
        public string Min
        {
            get;
            set;
        }

        [CsvColumn(Name = "Max")]
        public string Max
        {
            get;
            set;
        }

        [CsvColumn(Name = "TREF ID")]
        public string TREFID
        {
            get;
            set;
        }

        [CsvColumn(Name = "Namespace Prefix")]
        public string NamespacePrefix
        {
            get;
            set;
        }

        [CsvColumn(Name = "Element Name")]
        public string ElementName
        {
            get;
            set;
        }

        [CsvColumn(Name = "TaxonomyReferenceElementName")]
        public string ElementName2
        {
            get { return ElementName; }
            set { ElementName = value; }
        }

        /// <summary>
        /// Setting the context resets both copies and reparses at once, so the derived fields
        /// follow the newest value. For a bracketed context ContextWithoutPeriodType is not touched
        /// on this path.
        /// </summary>
        [CsvColumn(Name = "Context")]
        public string Context
        {
            get { return _context; }
            set 
            { 
                _context = value;
                _orgContext = value;
                ParseContext(); // extract any conditions out of the context
            }
        }

        [CsvColumn(Name = "ContextInstance")]
        public string Context2
        {
            get { return Context; }
            set { Context = value; }
        }

        [CsvColumn(Name = "Period Type")]
        public string PeriodType
        {
            get { return _periodType; }
            // Recomputes ContextWithoutPeriodType, so the result is the same whether the CSV fills
            // Context or Period Type first. Bracketed contexts are skipped here.
            set 
            { 
                _periodType = value;
                PopulateContextWithoutPeriodType(false);
            }
        }

        [CsvColumn(Name = "PeriodType")]
        public string PeriodType2
        {
            get { return PeriodType; }
            set { PeriodType = value; }
        }

        /// <summary>
        /// Filled by the list constructor from the ancestor chain, joined with TupleSeparator.
        /// </summary>
        public string ParentElementName { get; set; }
        /// <summary>
        /// Context text before the first ".[" condition. It is left empty when the context has
        /// brackets but no such split.
        /// </summary>
        public string ExtractedContext { get; set; }
        public SerializableDictionary<string, string> ContextConditions { get; set; }
        public string ContextWithoutPeriodType { get; set; }
        public string ParentElementLabel { get; set; }

        [CsvColumn(Name = "Balance Type")]
        public string BalanceType
        {
            get;
            set;
        }

        [CsvColumn(Name = "BusinessDefinition")]
        public string BusinessDefinition
        {
            get;
            set;
        }

        [CsvColumn(Name = "Business Definition")]
        [System.Xml.Serialization.XmlIgnore]
        public string BusinessDefinition2
        {
            get { return BusinessDefinition; }
            set { BusinessDefinition = value; }
        }


        [CsvColumn(Name = "BusinessGuidance")]
        public string BusinessGuidance
        {
            get;
            set;
        }


        [CsvColumn(Name = "Business Guidance")]
        public string BusinessGuidance2
        {
            get { return BusinessGuidance; }
            set { BusinessGuidance = value; }
        }

        [CsvColumn(Name = "ReportGuidance")]
        public string ReportGuidance
        {
            get;
            set;
        }

        [CsvColumn(Name = "Report Guidance")]
        [System.Xml.Serialization.XmlIgnore]
        public string ReportGuidance2
        {
            get { return ReportGuidance; }
            set { ReportGuidance = value; }
        }






        [CsvColumn(Name = "DataType")]
        public string DataType
        {
            get;
            set;
        }

        [CsvColumn(Name = "Pattern")]
        public string Pattern
        {
            get;
            set;
        }

        [CsvColumn(Name = "Full Enumeration")]
        public string FullEnumeration
        {
            get;
            set;
        }

        [CsvColumn(Name = "Min Length")]
        public string MinLength
        {
            get;
            set;
        }

        [CsvColumn(Name = "Max Length")]
        public string MaxLength
        {
            get;
            set;
        }

        [CsvColumn(Name = "Total Digits")]
        public string TotalDigits
        {
            get;
            set;
        }

        [CsvColumn(Name = "Fractional Digits")]
        public string FractionalDigits
        {
            get;
            set;
        }

        [CsvColumn(Name = "XML - XPath")]
        public string XPath
        {
            get;
            set;
        }

        [CsvColumn(Name = "JSON - JSONPath")]
        public string JSONPath
        {
            get;
            set;
        }

        [CsvColumn(Name = "Comment")]
        public string Comment
        {
            get;
            set;
        }

        public bool UsedInCondition { get; set; }
        public string OrgContext { get {return _orgContext;} set {_orgContext = value;} }

        public MessageStructure()
            : base()
        {
            // Left null until ParseContext finds a condition, so rows without conditions carry no
            // dictionary.
            ContextConditions = null;
        }

        /// <summary>
        /// extracts conditions from context (parts after ".[") and puts them into ContextConditions list
        /// eg context='AIFRP.S1TALM.[@FBTYR=2004]' gives ExtractedContext="AIFRP.S1TALM" with ContextConditions list = {key:@FBTYR, value:2004}
        /// a context without conditions has its brackets and dots removed
        /// </summary>
        /// <returns>true if has conditions</returns>
        public bool ParseContext()
        {

            // A context with no brackets never holds conditions. The stripped form is computed
            // from the original, and _context loses its parentheses and dots, so "RP.GRP(Instant)"
            // becomes "RPGRPInstant". ContextConditions and ExtractedContext keep their earlier
            // values on this path.
            if (!(_context.Contains("[") || _context.Contains("]")))
            {
                PopulateContextWithoutPeriodType(true);

                _context = string.Concat(_context.Split(new char[] { '(', ')', '.' }));

                return false;
            }

            // Reparsing clears earlier conditions in place instead of replacing the dictionary.
            if (ContextConditions != null)
                ContextConditions.Clear();
            ExtractedContext = string.Empty;
            if (!string.IsNullOrEmpty(this.Context))
            {
                // Bracket text without ".[", such as "A[x]", yields one piece and returns false
                // with no conditions.
                string[] exContx = this.Context.Split(new string[] { ".[" }, StringSplitOptions.RemoveEmptyEntries);
                if (exContx.Length > 1)
                {
                    if (ContextConditions == null)
                        ContextConditions = new SerializableDictionary<string, string>();
                    for (int i = 1; i < exContx.Length; i++)
                    {
                        string exCondition = exContx[i];
                        
                        if (exCondition.EndsWith("]"))
                            exCondition = exCondition.Remove(exCondition.Length - 1, 1);

                        // Only a single key=value pair with a non-blank value is kept, so "@A" or
                        // "@A=1=2" is skipped. Keys and values are trimmed.
                        string[] keyValue = exCondition.Split(new string[] { "=" }, StringSplitOptions.RemoveEmptyEntries);
                        if (keyValue.Length == 2)
                        {
                            var val = keyValue[1].Trim();
                            if (!string.IsNullOrEmpty(val))
                                ContextConditions.Add(keyValue[0].Trim(), val);
                        }
                    }
                    // The bracketed _context itself is left unchanged; only ExtractedContext
                    // carries the plain prefix.
                    ExtractedContext = exContx[0];
                    return true;
                }
                return false;
            }
            return false;
        }

        //ie "AIFRP.S1TALM(Cumulative)" becomes "AIFRPS1TALM"
        private void PopulateContextWithoutPeriodType(bool checkContext)
        {
            // The period type setter passes false, and then a bracketed original context means
            // nothing is computed. ParseContext passes true only after confirming there are no
            // brackets.
            if (!checkContext && (_orgContext.Contains("[") || _orgContext.Contains("]")))
            {
                return;
            }
            // Matches the period type as a case-insensitive parenthesised suffix.
            // "AIFRP.S1TALM(Cumulative)" is 24 characters, and cutting 10 + 2 leaves
            // "AIFRP.S1TALM", which flattens to "AIFRPS1TALM". A context without that suffix gives
            // an empty string.
            if (this.PeriodType != null && _orgContext.ToLower().EndsWith("(" + this.PeriodType.ToLower() + ")"))
            {
                this.ContextWithoutPeriodType = _orgContext.Substring(0, _orgContext.Length - this.PeriodType.Length - 2);

                this.ContextWithoutPeriodType = string.Concat(this.ContextWithoutPeriodType.Split(new char[] { '(', ')', '.' }));
            }
            else
                this.ContextWithoutPeriodType = string.Empty;
        }
    }

    [Serializable]
    public class MessageStructureList : List<MessageStructure>
    {
        /// <summary>
        /// Public and static, so changing it affects ancestor-name joining for every list.
        /// </summary>
        public static string TupleSeparator = "|";
        /// <summary>
        /// True when at least one kept fact or context row has an XPath.
        /// </summary>
        public bool XPathExists { get; set; }

        public MessageStructureList()
        {

        }

        public MessageStructureList(string csvFileName)
        {

            try
            {
                // The first row supplies column names and unknown columns are ignored. CSV files
                // using either header spelling for a property therefore load into the same class.
                CsvFileDescription fileDescription = new CsvFileDescription();
                fileDescription.SeparatorChar = ',';
                fileDescription.FirstLineHasColumnNames = true;
                fileDescription.IgnoreUnknownColumns = true;        // ignore extra unused columns
                fileDescription.IgnoreTrailingSeparatorChar = true; // eg row ending is 'SR,' rather than 'SR'

                CsvContext cc = new CsvContext();
                IEnumerable<MessageStructure> msgItems = cc.Read<MessageStructure>(csvFileName, fileDescription);
                // Heading and tuple rows keyed by sequence number. They act only as parents and
                // are never added to the list. A repeated sequence number makes Add throw, which
                // surfaces as the wrapped exception below.
                Dictionary<string, MessageStructure> dictHeadingParents = new Dictionary<string, MessageStructure>();

                foreach (var item in msgItems)
                {
                    if (item.ElementName != null)
                        item.ElementName = item.ElementName.Trim();

                    // Type comparisons ignore case, and rows of any other element type are
                    // dropped. Parents are registered during this same pass, so a parent row must
                    // come before its children in the file to be found.
                    if (String.Compare(item.ElementType, "Heading", true) == 0)
                    {
                        dictHeadingParents.Add(item.SeqNum, item);
                    }
                    else if (String.Compare(item.ElementType, "Tuple", true) == 0)
                    {
                        dictHeadingParents.Add(item.SeqNum, item);
                    }
                    else if (String.Compare(item.ElementType, "Fact", true) == 0
                        || String.Compare(item.ElementType, "Context", true) == 0)
                    {
                        // The direct parent sets the starting names, and its label falls back to
                        // its element name when blank. A parent sequence number missing from the
                        // dictionary leaves both names null.
                        MessageStructure prnt = item.ParentSeqNum != null && dictHeadingParents.ContainsKey(item.ParentSeqNum) ? dictHeadingParents[item.ParentSeqNum] : null;
                        item.ParentElementName = prnt != null ? prnt.ElementName : null;
                        item.ParentElementLabel = prnt != null ? prnt.Label != null && prnt.Label.Length > 0 ? prnt.Label : prnt.ElementName : null;
                        // Walks up the ancestors, prepending each with TupleSeparator. Heading A
                        // over tuple B over the fact gives ParentElementName "B", then "A|B". The
                        // walk stops at an ancestor whose sequence number is not registered.
                        // Ancestors with a null element name are passed over without being added.
                        while (prnt != null && prnt.ParentSeqNum != null)
                        {
                            prnt = dictHeadingParents.ContainsKey(prnt.ParentSeqNum) ? dictHeadingParents[prnt.ParentSeqNum] : null;
                            if (prnt != null && prnt.ElementName != null)
                            {
                                item.ParentElementName = (!string.IsNullOrEmpty(prnt.ElementName) ? prnt.ElementName :
                                    !string.IsNullOrEmpty(prnt.Label) ? prnt.Label : string.Empty)
                                    + (string.IsNullOrEmpty(item.ParentElementName) ? string.Empty : MessageStructureList.TupleSeparator + item.ParentElementName);

                                item.ParentElementLabel = (!string.IsNullOrEmpty(prnt.Label) ? prnt.Label : prnt.ElementName)
                                    + MessageStructureList.TupleSeparator + item.ParentElementLabel;
                            }
                        }

                        // The alias prefix is matched ignoring case. These replacements touch only
                        // IITR rows that already carry an ELS tag; a tag filled from the alias
                        // below is not rewritten.
                        if (item.Alias != null && item.Alias.ToLower().StartsWith("iitr"))
                        {
                            if (!string.IsNullOrEmpty(item.ELSTag))
                            {
                                item.ELSTag = Regex.Replace(item.ELSTag, "13D", "KHL");
                                item.ELSTag = Regex.Replace(item.ELSTag, "13E", "KHM");
                                item.ELSTag = Regex.Replace(item.ELSTag, "15A", "KHN");
                            }
                        }
                        else if (String.Compare(item.Alias, "CGLS32", true) == 0)
                        {
                            // Assigning Context reruns ParseContext, so the derived fields follow
                            // the replacement value.
                            item.Context = "RP.GRP(Instant)"; // PSL Defficiency
                        }
                        else if (String.Compare(item.Alias, "CGLS33", true) == 0)
                        {
                            item.Context = "RP.TRFD(Instant)"; // PSL Defficiency
                        }
                        else if (String.Compare(item.Alias, "CGLS34", true) == 0)
                        {
                            item.Context = "RP.TOT(Instant)"; // PSL Defficiency
                        }

                        if (string.IsNullOrEmpty(item.ELSTag))
                        {
                            // Runs after the IITR rewrite, so a derived tag keeps the alias digits
                            // as they stand. A null alias throws here.
                            item.ELSTag = ELSTagFromAlias(item.Alias);
                        }
                        if (!string.IsNullOrEmpty(item.XPath))
                        {
                            XPathExists = true;
                        }
                        this.Add(item);
                    }
                }

            }
            catch (Exception ex)
            {
                // The new exception's message carries the original message and stack trace,
                // separated by a backslash. The original exception is not attached as the inner
                // exception.
                throw new Exception("Error in MessageStructureList: " + ex.Message + "\\" + ex.StackTrace);
            }


        }
        /// <summary>
        /// Takes everything from the first digit onward and left-pads it with zeros to three
        /// characters. "CGLS32" gives "032", "IITR12A" gives "12A", "XY1234" stays "1234", and an
        /// alias with no digit gives "000".
        /// </summary>
        private static string ELSTagFromAlias(string alias)
        {
            int i = 0;
            for (; i < alias.Length && (alias[i] < '0' || alias[i] > '9'); i++) ;
            string tag = alias.Substring(i);
            if (tag.Length < 3)
            {
                tag = "000".Substring(0, 3 - tag.Length) + tag;
            }

            return tag;
        }

    }
}
