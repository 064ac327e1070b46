using System.Collections.Generic;
using System.Xml.Linq;
using Au.Gov.Sbr.Xbrl.Error;

namespace SBRLibrary
{
    /// <summary>
    /// A validation message about one form, with where it points (location paths, the form's
    /// mapping and the payload the paths are read against).
    /// </summary>
    public class ValidationError : SBRValidationError
    {
        public string FormType { get; set; }
        public List<string> LocationPaths { get; set; }
        public FormObject InstanceMapping { get; set; }
        // Keys are upper case.
        public IDictionary<string, string> ParametersMap { get; set; }
        public XElement Payload { get; set; }

        /// <summary>
        /// A null parameterised description is made from the plain one, each "{KEY}" in it replaced
        /// by that parameter's value.
        /// </summary>
        public ValidationError(string errorCode, string messageCode, string parameterisedShortDescription, string parameterisedDetailedDescription,
            string shortDescription, string detailedDescription, IDictionary<string, string> parameters, string severityCode,
            List<string> locationPaths, List<string> contextRefs, string formType, FormObject instanceMapping, XElement payload)
        {
            ErrorCode = errorCode;
            ShortDescription = shortDescription;
            DetailedDescription = detailedDescription;
            SeverityCode = severityCode;
            LocationPaths = locationPaths;
            FormType = formType;
            InstanceMapping = instanceMapping;
            Payload = payload;

            ParametersMap = new Dictionary<string, string>();
            if (parameters != null)
            {
                foreach (var parameter in parameters)
                {
                    if (!ParametersMap.ContainsKey(parameter.Key.ToUpper()))
                    {
                        ParametersMap.Add(parameter.Key.ToUpper(), parameter.Value);
                    }
                }
            }

            ParameterisedShortDescription = parameterisedShortDescription ?? Parameterise(shortDescription, parameters);
            ParameterisedDetailedDescription = parameterisedDetailedDescription ?? Parameterise(detailedDescription, parameters);
        }

        private static string Parameterise(string text, IDictionary<string, string> parameters)
        {
            if (text == null || parameters == null)
            {
                return text;
            }
            foreach (var parameter in parameters)
            {
                text = text.Replace("{" + parameter.Key + "}", parameter.Value);
            }
            return text;
        }
    }
}
