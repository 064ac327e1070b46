using System;
using System.Collections.Generic;
using System.Xml.Linq;
using SBRMapping;

namespace SBRLibrary
{
    public class SchematronValidator
    {
        // The file that marks a schematron base folder.
        public static string configFileName = "SchematronValidator.config";

        public enum LodgeTypes
        {
            PreLodge,
            Lodge
        }

        // The request type of each lodge type, by its value.
        public static string[] LodgeTypeStr = { "Prelodge", "Lodge" };

        private readonly string _baseDir;

        public SchematronValidator(string baseDir)
        {
            _baseDir = baseDir;
        }

        public IEnumerable<ValidationError> Validate(string formType, string folder, LodgeTypes lodgeType, bool mainForm, XElement xml, int year,
            MappingHelper mappingHelper, string templateName)
        {
            throw new NotImplementedException("issue 5");
        }
    }
}
