using System;

namespace SBRLodge_Service
{
    /// <summary>
    /// Thrown when mapping ELS to XBRL left validation errors; the message lists them.
    /// </summary>
    [Serializable]
    public class SbrMappingException : Exception
    {
        public SbrMappingException(string message)
            : base(message)
        {
        }
    }
}
