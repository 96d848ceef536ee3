using System;
using System.Collections.Generic;

namespace Mimerex.API.Common
{
    /// <summary>
    /// The audit log of the product.
    /// </summary>
    public static class AuditLog
    {
        public enum MessageType
        {
            RMMBER,
            WsCreatePerson,
        }

        public static void LogAuditRecord(MessageType type, IEnumerable<KeyValuePair<string, string>> values, bool b = false)
        {
            throw new NotImplementedException("issue 10");
        }
    }
}
