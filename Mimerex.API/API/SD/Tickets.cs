using System.Collections.Generic;

namespace Mimerex.API.SD
{
    /// <summary>
    /// Lists of tickets.
    /// </summary>
    public static class Tickets
    {
        /// <summary>
        /// The values of the columns (of tHdTicket, tHdTicketCust, and of vHdSectionLoc and vSlaLoc in the language, else the
        /// database's) of the tickets that the condition (without WHERE) selects, in the order (without ORDER BY), at most maxRecord
        /// of them (all for 0); for a person only the tickets the person may read (vHdTicketPersonRead). One dictionary per ticket.
        /// </summary>
        public static IEnumerable<dynamic> GetCustomTicketList(string columns, string filterCondition, string sorting, int localeId, int maxRecord, int? personId)
        {
            // A maxRecord of 0 or less adds no TOP. A locale not in tLocale falls back to the
            // database locale, and vSlaLoc uses the same locale as the section. Removed tickets
            // are always left out, and a null personId skips the read check.
            return Sql.Rows("SELECT " + (maxRecord > 0 ? "TOP " + maxRecord + " " : "") + columns + @"
FROM tHdTicket
LEFT JOIN tHdTicketCust ON liHdTicketId = iHdTicketId
LEFT JOIN vHdSectionLoc ON iHdSectionId = liHdTicketHdSectionId AND iHdSectionLocaleId = ISNULL((SELECT iLocaleId FROM tLocale WHERE iLocaleId = @localeId), (SELECT iDbLocaleId FROM tDb))
LEFT JOIN vSlaLoc ON iSlaId = liHdTicketSlaId AND SlaLocaleId = iHdSectionLocaleId
WHERE dHdTicketRemoved IS NULL
AND (@personId IS NULL OR EXISTS (SELECT 1 FROM vHdTicketPersonRead WHERE liHdTicketId = iHdTicketId AND liPersonId = @personId))"
                + (string.IsNullOrWhiteSpace(filterCondition) ? "" : " AND (" + filterCondition + ")")
                + (string.IsNullOrWhiteSpace(sorting) ? "" : " ORDER BY " + sorting), "@localeId", localeId, "@personId", personId);
        }
    }
}
