using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Linq;
using Au.Gov.Sbr.Xbrl.Document;

namespace SBRLibrary
{
    /// <summary>
    /// Builds XBRL instances from mapped form data, against the taxonomy of a partner type ("mode",
    /// e.g. "ATO Property").
    /// </summary>
    public class InstanceHelper
    {
        public string TaxonomyPath { get; set; }
        // Name (without ".xml") of the report properties file under TaxonomyPath\Properties.
        public string REPORT_PROPERTY_FILE { get; set; }

        private readonly string _reportName;
        private readonly string _reportDescription;

        public InstanceHelper(string mode, string taxonomyDir)
        {
            REPORT_PROPERTY_FILE = mode;
            TaxonomyPath = taxonomyDir;
        }

        public InstanceHelper(string partnerType, string reportName, string reportDescription)
        {
            REPORT_PROPERTY_FILE = partnerType;
            TaxonomyPath = string.Empty;
            _reportName = reportName;
            _reportDescription = reportDescription;
        }

        /// <summary>
        /// Builds the instance and returns it; errors found go to validationErrors and, when
        /// sbrDocs is given, one document is added to it per instance.
        /// </summary>
        public XDocument CreateInstanceReturningData(string reportName, string fileName, DataObject dataObject, FormObject formObject,
            IList<ValidationError> validationErrors, IList<ExtendedSBRDocument> sbrDocs)
        {
            throw new NotImplementedException("issue 4");
        }

        /// <summary>
        /// Builds the instance, writes it and returns its path.
        /// </summary>
        public string CreateInstance(string reportName, string fileName, DataObject dataObject, FormObject formObject,
            IList<ValidationError> validationErrors, bool isSoftwareClosing, string instanceDir, bool showErrorMessage)
        {
            throw new NotImplementedException("issue 4");
        }

        /// <summary>
        /// An empty document of this helper's report, carrying the report's structure.
        /// </summary>
        public SBRDocument CreateInstanceBase()
        {
            throw new NotImplementedException("issue 4");
        }

        /// <summary>
        /// An Error-severity validation error with errorCode, whose descriptions are the exception's
        /// message (the innermost one when useInnerException); with includeStackTrace the detailed
        /// description is the whole exception text.
        /// </summary>
        public static ValidationError GetValidationErrorFromException(string formType, FormObject instanceMapping, Exception exception, string locationPath,
            string errorCode, bool useInnerException, bool includeStackTrace, XElement payload)
        {
            if (useInnerException)
            {
                while (exception.InnerException != null)
                {
                    exception = exception.InnerException;
                }
            }
            var locationPaths = new List<string>();
            if (!string.IsNullOrEmpty(locationPath))
            {
                locationPaths.Add(locationPath);
            }
            return new ValidationError(errorCode, errorCode, null, null, exception.Message, includeStackTrace ? exception.ToString() : exception.Message,
                null, "Error", locationPaths, new List<string>(), formType, instanceMapping, payload);
        }

        /// <summary>
        /// Creates the elements of path under root that are missing and returns the last one,
        /// marking it with the context attribute.
        /// </summary>
        public static XElement createSection(XNamespace ns, XmlNamespaceManager namespaceManager, XElement root, string[] path,
            string contextAttributeName, string contextValue, bool multiple)
        {
            throw new NotImplementedException("issue 9");
        }
    }
}
