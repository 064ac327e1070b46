using System.Collections.Generic;
using System.Linq;

namespace SBRLibrary
{
    public static class ResponseHelper
    {
        /// <summary>
        /// The short descriptions of the Error items, one a line; with no Error item, the first
        /// item's short description. An empty or null list gives an empty string.
        /// </summary>
        public static string GetErrorMessageFromMessageList(List<ResponseModel.MessageItem> messageList)
        {
            if (messageList == null || messageList.Count == 0)
            {
                return string.Empty;
            }
            var errors = messageList.Where(m => string.Compare(m.MessageEventItemSeverityCode, "Error", true) == 0)
                .Select(m => m.MessageEventItemShortDescription).ToList();
            if (errors.Count == 0)
            {
                return messageList[0].MessageEventItemShortDescription;
            }
            return string.Join("\n", errors);
        }
    }
}
