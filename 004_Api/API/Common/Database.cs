using System;

namespace Mimerex.API.Common
{
    /// <summary>
    /// Reading and writing single columns of a record.
    /// </summary>
    public static class Database
    {
        public static void WriteColumn(int recordId, string table, string column, string value)
        {
            throw new NotImplementedException("issue 5");
        }

        public static string ReadColumn(int recordId, string table, string column)
        {
            throw new NotImplementedException("issue 5");
        }
    }
}
