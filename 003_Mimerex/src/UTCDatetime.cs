using System;

namespace Mimerex.Helpdesk
{
    /// <summary>
    /// Times stored in UTC, shown in the recipient's time zone and format.
    /// </summary>
    public static class UTCDatetime
    {
        public static string ConvertUtcToLocalWithOptionalTimeZone(DateTime? utc, int? recordId, bool forUser = true, bool showTimeShift = false)
        {
            throw new NotImplementedException("issue 6");
        }
    }
}
