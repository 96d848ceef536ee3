using System;

namespace Mimerex.Helpdesk.PeriodicAlerts
{
    /// <summary>
    /// Runs a periodic alert's query and mails its result.
    /// </summary>
    public class PeriodicAlertProcessor
    {
        private readonly int alertId;

        public PeriodicAlertProcessor(int alertId)
        {
            this.alertId = alertId;
        }

        public void ProcessQueryAndSendAlerts()
        {
            throw new NotImplementedException("issue 12");
        }

        public void RemoveErrorMessage()
        {
            throw new NotImplementedException("issue 12");
        }

        public void LogErrorMessage(string message)
        {
            throw new NotImplementedException("issue 12");
        }
    }
}
