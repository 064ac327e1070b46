using System;

namespace SBRMapping
{
    public class FormTypes
    {
        // The SBR form type of an ELS form code; name gets the form's name.
        public string GetNameByType(string elsCode, out string name)
        {
            throw new NotImplementedException("issue 4");
        }
    }
}
