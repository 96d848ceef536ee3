/*
 * Exercises the web service's lookup methods against a live database. Each test inserts uniquely
 * named rows through the ServiceDatabase helpers, calls a method through Service.Text or
 * Service.Call, and compares the text answer. It then deletes its rows in a finally block, so a
 * failed assertion leaves nothing behind for later tests. Section turns the flat GetHdSectionsList
 * answer into one record per section id, NewTicket adds tickets with an optional state, and Unique
 * appends eight hex characters of a new GUID so that names and message tags do not collide between
 * runs.
 */
using System;
using System.Linq;
using Xunit;
using static Mimerex.Tests.WebService.ServiceDatabase;

namespace Mimerex.Tests.WebService
{
    public class LookupTests
    {
        [Fact]
        public void GetHdSectionsListGivesTheSectionsInThePersonsLanguageWithoutTheHomePageBranch()
        {
            string name = Unique("sec");
            // The root has no parent, while the child points at it and is flagged as a folder;
            // Section shows that flag as the fourth value, 1 or 0.
            int root = Insert("INSERT INTO tHdSection (sHdSection) VALUES (@p0)", name);
            int child = Insert("INSERT INTO tHdSection (sHdSection, liHdSectionParentHdSectionId, bHdSectionFolder) VALUES (@p0, @p1, 1)", name + "-child", root);
            // Only the child gets a localization, for the same locale id the person below carries;
            // its description holds a space and a slash so the test can see whether the service
            // escapes them.
            ServiceDatabase.Scalar("INSERT INTO HdSectionLocalization (HdSectionId, LocaleId, Name, ShortName, Description) VALUES (@p0, 1029, @p1, 'Dítě', 'a b/c')", child, name + "-dite");
            int czech = Insert("INSERT INTO tPerson (sPerson, iPersonLocaleId) VALUES (@p0, 1029)", name);
            try
            {
                // The localized child comes back as short name, localized name, the description
                // percent-escaped (space as %20, slash as %2F) and folder 1.
                Assert.Equal("Dítě|" + name + "-dite|a%20b%2Fc|1", Section(czech, child));
                // The root has no localization, so its plain name fills both the short name and
                // the name, the description is empty and the folder flag is 0.
                Assert.Equal(name + "|" + name + "||0", Section(czech, root));
                // For person id 0 the localization is not used, so the child shows its plain name
                // twice even though a localization row exists.
                Assert.Equal(name + "-child|" + name + "-child||1", Section(0, child));

                // Marking the root as the home page must drop the root and also its child from the
                // list, so Section then finds neither id and returns null.
                ServiceDatabase.Scalar("UPDATE tHdSection SET HomePage = 1 WHERE iHdSectionId = @p0", root);
                Assert.Null(Section(czech, root));
                Assert.Null(Section(czech, child));
            }
            finally
            {
                // The batch removes the localization before the section it is keyed on; parameters
                // bind by position, so @p0 is the child, @p1 the root and @p2 the person.
                ServiceDatabase.Scalar("DELETE FROM HdSectionLocalization WHERE HdSectionId = @p0; DELETE FROM tHdSection WHERE iHdSectionId IN (@p0, @p1); DELETE FROM tPerson WHERE iPersonId = @p2", child, root, czech);
            }
        }

        [Fact]
        public void GetLastSectionChangeIsTheSetting()
        {
            // The setting row is written directly, and the service must answer its value in ISO
            // form, with a T between the date and the time.
            ServiceDatabase.Scalar("INSERT INTO tProperty (sProperty, sPropertyValue, iPropertyValue) VALUES ('ServiceDesk_LastSectionsChange', '2024-01-02 03:04:05', 1)");
            try
            {
                Assert.Equal("2024-01-02T03:04:05", Service.Text("GetLastSectionChange"));
            }
            finally
            {
                // The delete goes by property name, so it removes every row of that name, not only
                // the one this test inserted.
                ServiceDatabase.Scalar("DELETE FROM tProperty WHERE sProperty = 'ServiceDesk_LastSectionsChange'");
            }
        }

        [Fact]
        public void HasPersonSlaInSectionCountsPersonAndGroupAccess()
        {
            string name = Unique("sla");
            int person = Insert("INSERT INTO tPerson (sPerson) VALUES (@p0)", name);
            int group = Insert("INSERT INTO tRole (sRole) VALUES (@p0)", name);
            int a = Insert("INSERT INTO tHdSection (sHdSection) VALUES (@p0)", name + "a");
            int b = Insert("INSERT INTO tHdSection (sHdSection) VALUES (@p0)", name + "b");
            int sla = Insert("INSERT INTO tSla (sSla) VALUES (@p0)", name);
            // The person reaches section a only through group membership, and section b has no
            // access row yet.
            ServiceDatabase.Scalar("INSERT INTO tRolePerson (liRolePersonRoleId, liRolePersonPersonId) VALUES (@p0, @p1)", group, person);
            ServiceDatabase.Scalar("INSERT INTO tSlaAccess (liSlaAccessSlaId, liSlaAccessHdSectionId, liSlaAccessRoleId) VALUES (@p0, @p1, @p2)", sla, a, group);
            try
            {
                Assert.Equal("true", Service.Text("HasPersonSlaInSection", ("personId", person), ("sectionId", a)));
                Assert.Equal("false", Service.Text("HasPersonSlaInSection", ("personId", person), ("sectionId", b)));
                // After this direct person row is added, b also answers true, which shows that
                // both the role path and the person path count.
                ServiceDatabase.Scalar("INSERT INTO tSlaAccess (liSlaAccessSlaId, liSlaAccessHdSectionId, liSlaAccessPersonId) VALUES (@p0, @p1, @p2)", sla, b, person);
                Assert.Equal("true", Service.Text("HasPersonSlaInSection", ("personId", person), ("sectionId", b)));
            }
            finally
            {
                // Rows are deleted before the rows they refer to: access, SLA, membership, role,
                // both sections, and finally the person.
                ServiceDatabase.Scalar("DELETE FROM tSlaAccess WHERE liSlaAccessSlaId = @p0; DELETE FROM tSla WHERE iSlaId = @p0; DELETE FROM tRolePerson WHERE liRolePersonRoleId = @p1; DELETE FROM tRole WHERE iRoleId = @p1; DELETE FROM tHdSection WHERE iHdSectionId IN (@p2, @p3); DELETE FROM tPerson WHERE iPersonId = @p4",
                    sla, group, a, b, person);
            }
        }

        [Fact]
        public void TicketLookUpsFindExistingReadableTicketsTagsStatesAndCommunication()
        {
            // Every message tag extends this #-prefixed base, so tag+"1" is a prefix of tag+"17"
            // and the message-tag lookup has to match the whole tag rather than its start.
            string tag = "#" + Unique("T");
            int section = Insert("INSERT INTO tHdSection (sHdSection) VALUES (@p0)", tag);
            int other = Insert("INSERT INTO tPerson (sPerson) VALUES (@p0)", tag);
            int inProgress = Insert("INSERT INTO TicketState (Name) VALUES (@p0)", tag + " in progress");
            // The new state names the in-progress state as the state it moves to when a solver is
            // assigned.
            int fresh = Insert("INSERT INTO TicketState (Name, AssignToSolverStateId) VALUES (@p0, @p1)", tag + " new", inProgress);
            // mine belongs to requester 1 in the new state, and foreign to the other person with
            // no state, since NewTicket turns 0 into NULL; removed belongs to requester 1, is in
            // progress and is soft-deleted just below.
            int mine = NewTicket(section, 1, tag + "1", fresh);
            int foreign = NewTicket(section, other, tag + "17", 0);
            int removed = NewTicket(section, 1, tag + "2", inProgress);
            ServiceDatabase.Scalar("UPDATE tHdTicket SET dHdTicketRemoved = GETUTCDATE() WHERE iHdTicketId = @p0", removed);
            // Both acts come from the other person, on mine and then a day later on foreign; the
            // later act is what puts foreign first in the communication list.
            ServiceDatabase.Scalar("INSERT INTO tAct (liActHdTicketId, liActKindId, liActFromPersonId, dAct) VALUES (@p0, 5, @p2, '2024-01-01'); INSERT INTO tAct (liActHdTicketId, liActKindId, liActFromPersonId, dAct) VALUES (@p1, 5, @p2, '2024-01-02')",
                mine, foreign, other);
            try
            {
                // Only mine counts as existing: foreign has another requester, and removed carries
                // a removal date.
                Assert.Equal("true", Service.Text("IsExistingTicket", ("ticketId", mine)));
                Assert.Equal("false", Service.Text("IsExistingTicket", ("ticketId", foreign)));
                Assert.Equal("false", Service.Text("IsExistingTicket", ("ticketId", removed)));

                // The tag is found inside subject text, both in square brackets and bare after a
                // reply or forward prefix.
                Assert.Equal(mine.ToString(), Service.Text("GetTicketByMessageTag", ("text", "Re: [" + tag + "1] printer")));
                Assert.Equal(foreign.ToString(), Service.Text("GetTicketByMessageTag", ("text", "Fw: " + tag + "17")));
                // A removed ticket's tag yields 0 rather than the ticket's id.
                Assert.Equal("0", Service.Text("GetTicketByMessageTag", ("text", "Re: " + tag + "2")));

                // removed still answers its successor state, so this lookup ignores the removal
                // date, while foreign has no state and gives 0.
                Assert.Equal(inProgress.ToString(), Service.Text("GetTicketStateAfterAssignToSolver", ("ticketId", mine)));
                Assert.Equal(inProgress.ToString(), Service.Text("GetTicketStateAfterAssignToSolver", ("ticketId", removed)));
                Assert.Equal("0", Service.Text("GetTicketStateAfterAssignToSolver", ("ticketId", foreign)));

                // Each ticket appears as three consecutive elements (id, message tag, subject),
                // with foreign first because its act is later; removed has no act by this person
                // and is absent, although the count would allow five tickets.
                Assert.Equal(new[] { foreign.ToString(), tag + "17", "Subject " + tag + "17", mine.ToString(), tag + "1", "Subject " + tag + "1" },
                    Service.Call("GetPersonCommunicationTickets", ("personId", other), ("ticketsCount", 5)).Elements().Select(e => e.Value));
            }
            finally
            {
                // Tickets are deleted by section, which also catches removed, and both states go
                // in one statement after the tickets that use them.
                ServiceDatabase.Scalar("DELETE FROM tAct WHERE liActHdTicketId IN (@p0, @p1); DELETE FROM tHdTicket WHERE liHdTicketHdSectionId = @p2; DELETE FROM tHdSection WHERE iHdSectionId = @p2; DELETE FROM tPerson WHERE iPersonId = @p3; DELETE FROM TicketState WHERE Id IN (@p4, @p5)",
                    mine, foreign, section, other, fresh, inProgress);
            }
        }

        [Fact]
        public void PeopleAreFoundByNameAndAddress()
        {
            // The prefix is seven characters long, so Substring(7) keeps only the eight hex
            // characters as the local part of the address.
            string name = Unique("Person ");
            string address = name.Substring(7) + "@Example.com";
            // The address is stored in Email2, not in sPersonEmail, so both lookups must search
            // that column.
            int person = Insert("INSERT INTO tPerson (sPerson, Email2) VALUES (@p0, @p1)", name, address);
            try
            {
                // FindPerson matches the address regardless of case, but a changed name gives 0
                // even when the address is exact.
                Assert.Equal(person.ToString(), Service.Text("FindPerson", ("name", name), ("email", address.ToLower())));
                Assert.Equal("0", Service.Text("FindPerson", ("name", name + "x"), ("email", address)));

                // A stored address matches case-insensitively and yields the stored name; for an
                // unknown address the display name is returned, and when that is empty the address
                // itself.
                Assert.Equal(name, Service.Text("GetPersonNameFromMail", ("emailAdress", address.ToUpper()), ("displayName", "Someone")));
                Assert.Equal("Someone", Service.Text("GetPersonNameFromMail", ("emailAdress", "x" + address), ("displayName", "Someone")));
                Assert.Equal("x" + address, Service.Text("GetPersonNameFromMail", ("emailAdress", "x" + address), ("displayName", "")));
            }
            finally
            {
                ServiceDatabase.Scalar("DELETE FROM tPerson WHERE iPersonId = @p0", person);
            }
        }

        /// <summary>
        /// The section's short name, name, escaped description and folder flag as GetHdSectionsList gives them for the person, or null.
        /// </summary>
        private static string Section(int personId, int sectionId)
        {
            // The answer is one flat list in which each section takes five consecutive elements,
            // starting with its id.
            string[] list = Service.Call("GetHdSectionsList", ("personId", personId)).Elements().Select(e => e.Value).ToArray();
            // Stepping by five keeps i on id positions; a ten-element list is checked at indexes 0
            // and 5 only.
            for (int i = 0; i < list.Length; i += 5)
            {
                if (list[i] == sectionId.ToString())
                {
                    // The four values after the id are joined with |, for example
                    // "short|name|desc|1".
                    return string.Join("|", list.Skip(i + 1).Take(4));
                }
            }
            return null;
        }

        /// <summary>
        /// Inserts a ticket whose subject is "Subject " plus the tag; NULLIF turns a state of 0
        /// into NULL, and Insert returns the new ticket id.
        /// </summary>
        internal static int NewTicket(int section, int requester, string tag, int state)
        {
            return Insert("INSERT INTO tHdTicket (liHdTicketHdSectionId, liHdTicketUserPersonId, sHdTicketMessageTag, sHdTicket, TicketStateId) VALUES (@p0, @p1, @p2, @p3, NULLIF(@p4, 0))",
                section, requester, tag, "Subject " + tag, state);
        }

        internal static string Unique(string prefix)
        {
            // The N format has no hyphens, so Unique("sec") yields "sec" followed by eight
            // lowercase hex digits.
            return prefix + Guid.NewGuid().ToString("N").Substring(0, 8);
        }
    }
}
