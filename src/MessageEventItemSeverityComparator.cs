/*
 * Orders response message items by severity code, ignoring case and surrounding spaces: ERROR
 * comes first, WARNING second, and every other code follows in the order of the supplied string
 * comparer.
 */
using SBRLibrary;
using static SBRLibrary.ResponseModel;
using System;
using System.Collections.Generic;

namespace SBRLodge_Service
{
    class MessageEventItemSeverityComparator : IComparer<MessageItem>
    {
        const string WARNING = "WARNING";
        const string INFORMATION = "INFORMATION";
        const string ERROR = "ERROR";
        private readonly IComparer<string> _baseComparer;

        public MessageEventItemSeverityComparator(IComparer<string> baseComparer)
        {
            _baseComparer = baseComparer;
        }

        /// <summary>
        /// Example: x "error", y "Information" become ERROR and INFORMATION, differ, and x matches
        /// ERROR, so -1 puts x first; x "INFORMATION", y "WARNING" reach the WARNING check on y and
        /// return 1.
        /// </summary>
        public int Compare(MessageItem x, MessageItem y)
        {
            string xCode = x.MessageEventItemSeverityCode.Trim().ToUpper();
            string yCode = y.MessageEventItemSeverityCode.Trim().ToUpper();

            // Equal codes are tied before the ERROR and WARNING checks, so two ERROR items return
            // 0 rather than -1.
            if (_baseComparer.Compare(xCode, yCode) == 0)
            {
                return 0;
            }

            if (_baseComparer.Compare(xCode, ERROR) == 0)
            {
                return -1;
            }
            if (_baseComparer.Compare(yCode, ERROR) == 0)
            {
                return 1;
            }

            if (_baseComparer.Compare(xCode, WARNING) == 0)
            {
                return -1;
            }
            if (_baseComparer.Compare(yCode, WARNING) == 0)
            {
                return 1;
            }

            return _baseComparer.Compare(xCode, yCode);
        }


    }
}
