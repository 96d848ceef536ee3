/*
 * A plain data holder for one act, carrying its kind as text, its time, subject, both forms of the
 * body, the addresses, and the hours and distance figures.
 */
using System;

namespace Mimerex.API.ExternService.WebService.Model
{
    /// <summary>
    /// An act (message or record) of a ticket as the web service returns it.
    /// </summary>
    public class ActInfo
    {
        /// <summary>
        /// This is text, not the numeric tActKind.ActKind value.
        /// </summary>
        public string ActKind { get; set; }

        public DateTime Created { get; set; }

        public string Subject { get; set; }

        public string PlainText { get; set; }

        public string HtmlText { get; set; }

        public string From { get; set; }

        public string To { get; set; }

        public string Cc { get; set; }

        public double WorkHours { get; set; }

        public double TravelHours { get; set; }

        public double TravelKm { get; set; }

        /// <summary>
        /// This constructor leaves every property at its default, to be set one by one.
        /// </summary>
        public ActInfo()
        {
        }

        /// <summary>
        /// Each argument is assigned, in order, to the property of the same name.
        /// </summary>
        public ActInfo(string actKind, DateTime created, string subject, string plainText, string htmlText, string from, string to, string cc, double workHours, double travelHours, double travelKm)
        {
            ActKind = actKind;
            Created = created;
            Subject = subject;
            PlainText = plainText;
            HtmlText = htmlText;
            From = from;
            To = to;
            Cc = cc;
            WorkHours = workHours;
            TravelHours = travelHours;
            TravelKm = travelKm;
        }
    }
}
