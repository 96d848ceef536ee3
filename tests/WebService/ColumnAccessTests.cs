/*
 * Exercises ReadColumn and WriteColumn, which read or write one column of one record chosen by
 * table and column name, together with the permission checks on the calling person, id 1. Grant
 * puts person 1 into new groups with given role behaviours, and Revoke removes them by their
 * shared name. Each test therefore pairs the two in try/finally and deletes the rows it created.
 * Fault returns the SOAP fault message so the assertions can match its text.
 */
using System;
using Xunit;
using static Mimerex.Tests.WebService.LookupTests;
using static Mimerex.Tests.WebService.ServiceDatabase;

namespace Mimerex.Tests.WebService
{
    /// <summary>
    /// ReadColumn and WriteColumn, and the permission checks of the calling person (SecretKeyAuth.PersonId 1).
    /// </summary>
    public class ColumnAccessTests
    {
        /// <summary>
        /// Role behaviour ids passed to Grant.
        /// </summary>
        private const int Administrator = 3, AdministrationSettings = 5;

        [Fact]
        public void ColumnsAreWrittenInTheirTypeAndReadBack()
        {
            string name = Unique("col");
            int section = Insert("INSERT INTO tHdSection (sHdSection) VALUES (@p0)", name);
            int ticket = NewTicket(section, 1, name, 0);
            int person = Insert("INSERT INTO tPerson (sPerson) VALUES (@p0)", name);
            int rights = Grant(Administrator, AdministrationSettings);
            // Making the caller the ticket's solver gives it the right to edit the ticket.
            ServiceDatabase.Scalar("UPDATE tHdTicket SET liHdTicketSolverPersonId = 1 WHERE iHdTicketId = @p0", ticket);
            try
            {
                // Values are sent as text and are expected to be stored in the column's own type:
                // "1" as a flag, a date-time and a GUID.
                Write(rights, "tRole", "AdDistributionGroup", "1");
                Write(rights, "tRole", "dRoleCreated", "2024-05-06 07:08:09");
                Write(rights, "tRole", "sRoleAdGuid", "0f8fad5b-d9cb-469f-a165-70867728950e");
                // An empty string is expected to be stored as NULL, as the COUNT query below
                // checks.
                Write(rights, "tRole", "sDesc", "");
                Assert.Equal(1, ServiceDatabase.Scalar(@"SELECT COUNT(*) FROM tRole WHERE iRoleId = @p0 AND AdDistributionGroup = 1 AND sDesc IS NULL
AND dRoleCreated = '2024-05-06 07:08:09' AND sRoleAdGuid = '0f8fad5b-d9cb-469f-a165-70867728950e'", rights));
                // The flag written as "1" reads back as "True".
                Assert.Equal("True", Read(rights, "tRole", "AdDistributionGroup"));

                Write(ticket, "tHdTicket", "sHdTicketGroup", "Finance");
                Assert.Equal("Finance", Read(ticket, "tHdTicket", "sHdTicketGroup"));
                // TicketForeignKeyInfo is read by the ticket id and yields the name of the
                // ticket's section.
                Assert.Equal(name, Read(ticket, "TicketForeignKeyInfo", "sHdSection"));

                Write(person, "tPerson", "iPersonLocaleId", "1051");
                // The locale id stored on the person is expected to read back through
                // PersonForeignKeyInfo as "Slovak".
                Assert.Equal("Slovak", Read(person, "PersonForeignKeyInfo", "sLocale"));
                // A NULL column reads back as null.
                Assert.Null(Read(person, "tPerson", "sPersonEmail"));
            }
            finally
            {
                Revoke(rights);
                ServiceDatabase.Scalar("DELETE FROM tHdTicket WHERE iHdTicketId = @p0; DELETE FROM tHdSection WHERE iHdSectionId = @p1; DELETE FROM tPerson WHERE iPersonId = @p2", ticket, section, person);
            }
        }

        [Fact]
        public void ForbiddenTablesAndColumnsAreRefused()
        {
            int rights = Grant(Administrator, AdministrationSettings);
            // The password is set only so the fault text can be checked for leaking it; the
            // finally block clears it again.
            ServiceDatabase.Scalar("UPDATE tPerson SET sPersonPswd = 'secret' WHERE iPersonId = 1");
            try
            {
                Assert.Contains("Unrecognized or forbidden table", Fault("ReadColumn", 1, "tDb", "sDbVersion"));
                Assert.Contains("Unrecognized or forbidden table", Fault("WriteColumn", 1, "tHdSection", "sHdSection", "x"));
                // Even with both behaviours granted, RoleBehaviorId is not writable.
                Assert.Contains("Unrecognized or forbidden column", Fault("WriteColumn", rights, "tRole", "RoleBehaviorId", "3"));
                Assert.Contains("Forbidden column", Fault("ReadColumn", 1, "tPerson", "sPersonPswd"));
                Assert.Contains("Forbidden column", Fault("WriteColumn", 1, "tPerson", "sPersonPswd", "x"));
                // The column name in upper case must still fault, and the fault text must not
                // contain the stored password.
                Assert.DoesNotContain("secret", Fault("ReadColumn", 1, "tPerson", "SPERSONPSWD"));
                // A column name carrying SQL text is refused as unknown; the next line confirms
                // person 1's name was not overwritten.
                Assert.Contains("Unknown column", Fault("WriteColumn", 1, "tPerson", "sPerson = 'x' --", "y"));
                Assert.Equal("System", ServiceDatabase.Scalar("SELECT sPerson FROM tPerson WHERE iPersonId = 1"));
            }
            finally
            {
                ServiceDatabase.Scalar("UPDATE tPerson SET sPersonPswd = NULL WHERE iPersonId = 1");
                Revoke(rights);
            }
        }

        [Fact]
        public void ACallerWithoutTheGlobalRoleIsRefused()
        {
            int person = Insert("INSERT INTO tPerson (sPerson) VALUES (@p0)", Unique("role"));
            // Only the settings behaviour is granted, without Administrator.
            int settings = Grant(AdministrationSettings);
            try
            {
                Assert.Contains("permission to write the person column", Fault("WriteColumn", person, "tPerson", "sPersonPhone", "1"));
                Assert.Contains("permission to modify the role column", Fault("WriteColumn", settings, "tRole", "sDesc", "x"));
                // The refused write must have left the phone NULL.
                Assert.Null(Read(person, "tPerson", "sPersonPhone"));
                Revoke(settings);
                // After the revoke the caller has no groups left, and even reading is refused.
                Assert.Contains("permission to read the person column", Fault("ReadColumn", person, "tPerson", "sPerson"));

                // Administrator alone is enough to write a person column.
                settings = Grant(Administrator);
                Write(person, "tPerson", "sPersonPhone", "123");
                Assert.Equal("123", ServiceDatabase.Scalar("SELECT sPersonPhone FROM tPerson WHERE iPersonId = @p0", person));
            }
            finally
            {
                Revoke(settings);
                ServiceDatabase.Scalar("DELETE FROM tPerson WHERE iPersonId = @p0", person);
            }
        }

        [Fact]
        public void ACallerOutsideTheTicketOrSectionTeamIsRefused()
        {
            string name = Unique("team");
            int section = Insert("INSERT INTO tHdSection (sHdSection) VALUES (@p0)", name);
            int requester = Insert("INSERT INTO tPerson (sPerson) VALUES (@p0)", name);
            int ticket = NewTicket(section, requester, name, 0);
            int group = Insert("INSERT INTO tRole (sRole) VALUES (@p0)", name);
            // The service name does not exist, so once the permission check passes, CreateTicket
            // still faults for another reason, as checked at the end.
            var createTicket = new (string, object)[] { ("creatorId", 1), ("requesterId", 1), ("serviceName", name + "-none"), ("subject", "s"), ("message", "m"),
                ("messageCreated", DateTime.UtcNow), ("ticketCreated", DateTime.UtcNow), ("actKindId", 5) };
            try
            {
                Assert.Contains("permission to read the request column", Fault("ReadColumn", ticket, "tHdTicket", "sHdTicket"));
                Assert.Contains("permission to edit the request column", Fault("WriteColumn", ticket, "tHdTicket", "sHdTicketGroup", "x"));
                Assert.Contains("permission to read the section column", Fault("ReadColumn", section, "tHdSection", "sHdSection"));
                Assert.Contains("permission to resolve the request", Assert.Throws<SoapFault>(() => Service.Call("ResolveTicket", ("ticketId", ticket), ("message", "done"))).Message);
                Assert.Contains("permission to record a request", Assert.Throws<SoapFault>(() => Service.Call("CreateTicket", createTicket)).Message);

                // a member of the ticket's solver group solves it, but is no section's team
                ServiceDatabase.Scalar("INSERT INTO tRolePerson (liRolePersonRoleId, liRolePersonPersonId) VALUES (@p0, 1); UPDATE tHdTicket SET SolverGroupRoleId = @p0 WHERE iHdTicketId = @p1", group, ticket);
                Write(ticket, "tHdTicket", "sHdTicketGroup", "x");
                Assert.Equal("Subject " + name, Read(ticket, "tHdTicket", "sHdTicket"));
                Assert.Contains("permission to read the section column", Fault("ReadColumn", section, "tHdSection", "sHdSection"));

                // the members of an operator group operate the section
                ServiceDatabase.Scalar("INSERT INTO HdSectionOperator (HdSectionId, RequesterRoleId, OperatorRoleId) VALUES (@p0, @p1, @p1)", section, group);
                Assert.Equal(name, Read(section, "tHdSection", "sHdSection"));
                // The call still faults, but no longer over permission.
                Assert.DoesNotContain("permission", Assert.Throws<SoapFault>(() => Service.Call("CreateTicket", createTicket)).Message);
            }
            finally
            {
                // Link rows are deleted before the roles, tickets, sections and people they point
                // to.
                ServiceDatabase.Scalar("DELETE FROM HdSectionOperator WHERE HdSectionId = @p0; DELETE FROM tRolePerson WHERE liRolePersonRoleId = @p1; DELETE FROM tRole WHERE iRoleId = @p1; DELETE FROM tHdTicket WHERE iHdTicketId = @p2; DELETE FROM tHdSection WHERE iHdSectionId = @p0; DELETE FROM tPerson WHERE iPersonId = @p3",
                    section, group, ticket, requester);
            }
        }

        private static string Read(int recordId, string table, string column)
        {
            // Returns the call's text result; a NULL column comes back as null.
            return Service.Text("ReadColumn", ("recordId", recordId), ("table", table), ("column", column));
        }

        private static void Write(int recordId, string table, string column, string value)
        {
            Service.Call("WriteColumn", ("recordId", recordId), ("table", table), ("column", column), ("value", value));
        }

        private static string Fault(string method, int recordId, string table, string column, string value = null)
        {
            // The value argument is sent even for ReadColumn, as null by default.
            return Assert.Throws<SoapFault>(() => Service.Call(method, ("recordId", recordId), ("table", table), ("column", column), ("value", value))).Message;
        }

        /// <summary>
        /// Makes the calling person a member of new groups (one name) with the behaviours; returns the first group.
        /// </summary>
        private static int Grant(params int[] behaviors)
        {
            string name = Unique("right");
            foreach (int behavior in behaviors)
            {
                int role = Insert("INSERT INTO tRole (sRole, RoleBehaviorId) VALUES (@p0, @p1)", name, behavior);
                ServiceDatabase.Scalar("INSERT INTO tRolePerson (liRolePersonRoleId, liRolePersonPersonId) VALUES (@p0, 1)", role);
            }
            // The lowest id among the groups with this name. Grant needs at least one behaviour,
            // because the result comes from the groups it made.
            return (int)ServiceDatabase.Scalar("SELECT MIN(iRoleId) FROM tRole WHERE sRole = @p0", name);
        }

        /// <summary>
        /// Removes the groups that the Grant which returned the group made.
        /// </summary>
        private static void Revoke(int group)
        {
            // Looks up the name of the given group and deletes every group with that name.
            // Memberships are removed first because they refer to the groups, and the name is
            // still found in the second statement because the tRole rows remain until then.
            ServiceDatabase.Scalar("DELETE FROM tRolePerson WHERE liRolePersonRoleId IN (SELECT iRoleId FROM tRole WHERE sRole = (SELECT sRole FROM tRole WHERE iRoleId = @p0)); DELETE FROM tRole WHERE sRole = (SELECT sRole FROM tRole WHERE iRoleId = @p0)", group);
        }
    }
}
