using System;

namespace Mimerex.API.Common
{
    /// <summary>
    /// The mail queue, from which the product's mail sender delivers.
    /// </summary>
    public static class Email
    {
        /// <summary>
        /// Queue priorities: a lower number is sent sooner.
        /// </summary>
        public enum MailQueuePriority
        {
            Highest = 1000,
            High = 5000,
            Normal = 10000,
            Low = 20000,
            Lowest2 = 100000,
        }

        public static void Queue(Rebex.Mail.MailMessage message, MailQueuePriority priority)
        {
            throw new NotImplementedException("issue 6");
        }

        public static void Queue(System.Net.Mail.MailMessage message, MailQueuePriority priority)
        {
            throw new NotImplementedException("issue 6");
        }
    }
}
