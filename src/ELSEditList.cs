/*
 * Loads edit-definition rows from CSV, either from a file path or from text in memory, using
 * LINQtoCSV with a header row naming the columns. Both paths filter and normalise the rows through
 * processList and append them to this list. Any failure is rethrown as a new exception whose
 * message carries the original message and stack trace.
 */
using System;
using System.Collections.Generic;
using System.Text;
using LINQtoCSV;
using log4net;

namespace SBRLodge_Service
{
    public class ELSEditList : List<ELSEdit>
    {
        public ELSEditList()
        {
        }

        public ELSEditList(string csvFileName)
        {
            try
            {
                CsvFileDescription inputFileDescription = new CsvFileDescription()
                {
                    SeparatorChar = ',',
                    FirstLineHasColumnNames = true,
                    UseFieldIndexForReadingData = false
                };
                // if you want to read the file using the ordinal of the fields instead of
                // using the column names, set UseFieldIndexForReadingData
                // to true.

                CsvContext cc = new CsvContext();
                var elsList = cc.Read<SBRLodge_Service.ELSEdit>(csvFileName, inputFileDescription);
                processList(elsList);
            }
            catch (Exception e)
            {
                throw new System.Exception("Error in ELSEditList: " + e.Message + "\\" + e.StackTrace);
            }
        }

        /// <summary>
        /// Keeps only rows with a non-empty ED_Edit. A return code of PY or PL, in any letter case,
        /// is rewritten to EI before the row is added.
        /// </summary>
        private void processList(IEnumerable<ELSEdit> elsList)
        {
            foreach (ELSEdit record in elsList)
            {
                if (!string.IsNullOrEmpty(record.ED_Edit))
                {
                    if (record.ED_Return == "PY" || record.ED_Return == "PL" || string.Compare(record.ED_Return, "PY", true) == 0 || string.Compare(record.ED_Return, "PL", true) == 0)
                        record.ED_Return = "EI";
                    this.Add(record);
                }
            }
        }

        /// <summary>
        /// Appends rows parsed from CSV text, so calling it more than once adds to the list rather
        /// than replacing it. The text is encoded as UTF-8 into a memory stream so that the
        /// reader-based parse applies.
        /// </summary>
        public void LoadFromString(string contents)
        {
            try
            {
                Common.Logger.Log.Debug("LoadFromString called.");
                Common.Logger.FlushBuffers();

                CsvFileDescription inputFileDescription = new CsvFileDescription()
                {
                    SeparatorChar = ',',
                    FirstLineHasColumnNames = true,
                    UseFieldIndexForReadingData = false
                };

                CsvContext cc = new CsvContext();
                IEnumerable<ELSEdit> elsList = null;
                using (System.IO.StreamReader reader = new System.IO.StreamReader(new System.IO.MemoryStream(System.Text.Encoding.UTF8.GetBytes(contents))))
                {
                    elsList = cc.Read<SBRLodge_Service.ELSEdit>(reader, inputFileDescription);
                    // Rows are consumed inside the using block, while the reader is still open.
                    processList(elsList);
                    Common.Logger.Log.Debug("After calling elsList.");
                    Common.Logger.FlushBuffers();
                }
                Common.Logger.Log.Debug("LoadFromString finished.");
                Common.Logger.FlushBuffers();
            }
            catch (Exception e)
            {
                Common.Logger.Log.Error("Exception occured in LoadFromString: " + e.Message);
                Common.Logger.FlushBuffers();
                throw new System.Exception("Error in ELSEditList: " + e.Message + "\\" + e.StackTrace);
            }
        }
    }
}
