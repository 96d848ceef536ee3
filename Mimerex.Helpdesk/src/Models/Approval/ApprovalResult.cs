namespace Mimerex.Helpdesk.Models.Approval
{
    /// <summary>
    /// The result of an approval step (tHdTicketApprovalItem.liHdTicketApprovalItemHdTicketApprovalItemResultId).
    /// </summary>
    public enum ApprovalResult
    {
        /// <summary>
        /// NA (0) is the value an ApprovalResult has before a result is set.
        /// </summary>
        NA = 0,
        Accepted = 1,
        Rejected = 2,
        Canceled = 3,
        Expired = 4,
    }
}
