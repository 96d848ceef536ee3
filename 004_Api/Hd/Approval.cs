using System;
using System.Data.SqlClient;

namespace Mimerex.Hd
{
    /// <summary>
    /// Approval steps of tickets.
    /// </summary>
    public static class Approval
    {
        public static string GetActualMessageForApproverForApprovalStep(SqlConnection connection, SqlTransaction transaction, int approvalItemId, int personId, bool b1, bool b2)
        {
            throw new NotImplementedException("issue 6");
        }
    }
}
