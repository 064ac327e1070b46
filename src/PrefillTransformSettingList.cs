/*
 * Reads rows of a comma-separated file into a list of transform settings, and writes that list
 * with its root name and namespace out as an XML file. The CSV constructor uses LINQtoCSV, which
 * maps header names to properties and skips unknown columns. SaveToXmlFile serializes the instance
 * with XmlSerializer into memory, loads the result into an XmlDocument and saves it.
 */
using System;
using System.Collections.Generic;
using LINQtoCSV;

namespace SBRLodge_Service
{
    /// <summary>
    /// Each property binds to the CSV header given in its CsvColumn Name, so changing a Name
    /// changes which column fills it.
    /// </summary>
    [Serializable]
    public class ConditionItem
    {

        [CsvColumn(Name = "AttributeCondition")]
        public string AttributeCondition { get; set; }

        [CsvColumn(Name = "LabelByDescCondition")]
        public string LabelByDescCondition { get; set; }

        [CsvColumn(Name = "PrefillContextRef")]
        public string PrefillContextRef { get; set; }

        [CsvColumn(Name = "ElementName")]
        public string ElementName { get; set; }

        [CsvColumn(Name = "BooleanOperatorType")]
        public string BooleanOperatorType { get; set; }

        [CsvColumn(Name = "Condition")]
        public string Condition { get; set; }

        [CsvColumn(Name = "Value")]
        public string Value { get; set; }

        [CsvColumn(Name = "TargetAttributeName")]
        public string TargetAttributeName { get; set; }

        [CsvColumn(Name = "FunctionalCondition")]
        public string FunctionalCondition { get; set; }

        [CsvColumn(Name = "FunctionName")]
        public string FunctionName { get; set; }

        [CsvColumn(Name = "TargetXPath")]
        public string TargetXPath { get; set; }

    }

    [Serializable]
    public class PrefillTransformSettingList
    {
        public string RootName { get; set; }

        public string RootNamespaceUrl { get; set; }

        /// <summary>
        /// Stays null under the parameterless constructor until it is set directly or by
        /// deserialization.
        /// </summary>
        public List<PrefillTransformSetting> XMLTransFormSettings;

        /// <summary>
        /// XmlSerializer needs a parameterless constructor to build a serializer for this type.
        /// </summary>
        public PrefillTransformSettingList()
        {
        }

        public PrefillTransformSettingList(string csvFileName)
        {
            try
            {
                LINQtoCSV.CsvFileDescription inputFileDescription = new LINQtoCSV.CsvFileDescription()
                {
                    SeparatorChar = ',',
                    FirstLineHasColumnNames = true,
                    IgnoreUnknownColumns = true,
                    IgnoreTrailingSeparatorChar = true

                };
                LINQtoCSV.CsvContext cc = new LINQtoCSV.CsvContext();

                // Rows are parsed as the loop below enumerates them, so a bad file fails inside
                // this try.
                IEnumerable<PrefillTransformSetting> items = cc.Read<PrefillTransformSetting>(csvFileName, inputFileDescription);
                XMLTransFormSettings = new List<PrefillTransformSetting>();
                foreach (PrefillTransformSetting item in items)
                {
                    XMLTransFormSettings.Add(item);
                }
            }
            catch (Exception ex)
            {
                // Callers receive a plain Exception carrying the original message and stack trace
                // as text, not the original exception object.
                throw new Exception("Error in PrefillTransFormSettingList: " + ex.Message + "\\" + ex.StackTrace);
            }
        }

        public void SaveToXmlFile(string xmlFileName)
        {
            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(PrefillTransformSettingList));
            using (System.IO.MemoryStream mem = new System.IO.MemoryStream())
            {
                //使用序列化器将对象写入到内存流中
                serializer.Serialize(mem, this);

                // Rewind after writing so that doc.Load reads the serialized bytes from the start
                // rather than from the end of the stream.
                mem.Position = 0;
                doc.Load(mem);
                doc.Save(xmlFileName);
                mem.Close();

            }

        }
    }
}
