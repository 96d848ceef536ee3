using System;
using System.Data.SqlClient;
using System.Globalization;
using Mimerex.Context;
using Mimerex.Context.DB;

namespace Mimerex.Helpdesk
{
    /// <summary>
    /// Times stored in UTC, shown in the recipient's time zone and format.
    /// </summary>
    public static class UTCDatetime
    {
        /// <summary>
        /// The time in the time zone (TimeZoneId) of the person (forUser) or section recordId, else the server's, written
        /// in the current UI culture's short date and time; showTimeShift adds the zone's offset from UTC.
        /// </summary>
        public static string ConvertUtcToLocalWithOptionalTimeZone(DateTime? utc, int? recordId, bool forUser = true, bool showTimeShift = false)
        {
            // A null time gives an empty string without touching the database.
            if (utc == null)
            {
                return string.Empty;
            }
            TimeZoneInfo zone = TimeZoneInfo.Local;
            if (recordId != null)
            {
                using (IConnectionScope scope = MimerexContext.GetConnectionScope())
                using (var command = new SqlCommand(forUser ? "SELECT TimeZoneId FROM tPerson WHERE iPersonId = @id" : "SELECT TimeZoneId FROM tHdSection WHERE iHdSectionId = @id",
                    scope.LegacyConnection, scope.LegacyTransaction))
                {
                    command.Parameters.AddWithValue("@id", recordId.Value);
                    // A missing row or a NULL TimeZoneId comes back as null, which keeps the
                    // server zone.
                    string zoneId = command.ExecuteScalar() as string;
                    try
                    {
                        // An id unknown to this machine is caught below and leaves the server zone
                        // in place.
                        zone = string.IsNullOrEmpty(zoneId) ? zone : TimeZoneInfo.FindSystemTimeZoneById(zoneId);
                    }
                    catch (TimeZoneNotFoundException)
                    {
                    }
                }
            }
            // Values read from the database usually have Kind Unspecified, so they are marked as
            // UTC before conversion.
            DateTime local = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utc.Value, DateTimeKind.Utc), zone);
            string text = local.ToString("g", CultureInfo.CurrentUICulture);
            if (!showTimeShift)
            {
                return text;
            }
            // The offset is taken at the local moment, so daylight saving is included; hh\:mm
            // drops the sign, hence the explicit one, e.g. -05:30 gives "(UTC-05:30)".
            TimeSpan offset = zone.GetUtcOffset(local);
            return text + " (UTC" + (offset < TimeSpan.Zero ? "-" : "+") + offset.ToString(@"hh\:mm") + ")";
        }
    }
}
