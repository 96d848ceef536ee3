using System;
using Mimerex.API.Common.Model;
using Mimerex.API.Common.Model.Database;
using Mimerex.API.SD.Model;

namespace Mimerex.API.SD
{
    /// <summary>
    /// Ticket operations; they trigger the web service's notifications through ProviderSetting.WebServiceInstance.
    /// </summary>
    public static class Ticket
    {
        [Flags]
        public enum ChangeSolverFlags
        {
            None = 0,
            /// <summary>Called by the web service's client: no notification.</summary>
            ByApi = 1,
        }

        [Flags]
        public enum ResolveFlags
        {
            AddActCommentSolverResolve = 1,
        }

        public static string GetChangeStateTemplate(int ticketId, int stateId, int localeId, bool html, object options, bool isAfterApproval, int? commentActId)
        {
            throw new NotImplementedException("issue 7");
        }

        public static tHdTicket Create(NewTicketModel model)
        {
            throw new NotImplementedException("issue 9");
        }

        public static void ChangeSolver(int ticketId, int? newSolverId, HtmlTextModel message, object options, int personId, ChangeSolverFlags flags)
        {
            throw new NotImplementedException("issue 9");
        }

        public static bool ChangeState(int ticketId, int newStateId, int personId, ChangeTicketStateSettingsModel model)
        {
            throw new NotImplementedException("issue 9");
        }

        public static void Resolve(int ticketId, int personId, HtmlTextModel description, object options, object settings, ResolveFlags flags)
        {
            throw new NotImplementedException("issue 9");
        }
    }
}
