namespace Mimerex.API.ExternService.WebService
{
    /// <summary>
    /// The Service Desk web service as the product library sees it: the notifications that the library's own
    /// operations trigger (ticket created, state changed, solver passed, ticket resolved, message sent).
    /// </summary>
    public interface ISDWebService
    {
        void NotifyOnHdTicketCreated(int actId, bool notifyUser);

        /// <summary>
        /// The optional arguments default to no act, not after approval, and no explicit state.
        /// </summary>
        void NotifyOnHdTicketStateChange(int ticketId, int? actId = null, bool isAfterApproval = false, int? stateId = null);

        /// <summary>
        /// Passes both the old and the new solver person and group, with the message as plain text
        /// and as HTML.
        /// </summary>
        void NotifyOnHdTicketPassed(int actId, int oldSolverPersonId, int newSolverPersonId, int oldSolverGroupId, int newSolverGroupId, string message, string htmlMessage);

        void NotifyOnHdTicketResolved(int actId, string message, string htmlMessage);

        void NotifyOnMessageSent(int actId, int sendNewMessageNotification);
    }
}
