using System;
using System.Collections.Generic;

namespace SBRLibrary
{
    public class ValidationRuleInfoList : List<ValidationRuleInfo>
    {
        /// <summary>
        /// Reads a form's validation rule table; a form without one (null or empty) gives an empty
        /// list.
        /// </summary>
        public ValidationRuleInfoList(string content)
        {
            if (string.IsNullOrEmpty(content))
            {
                return;
            }
            throw new NotImplementedException("issue 5");
        }
    }
}
