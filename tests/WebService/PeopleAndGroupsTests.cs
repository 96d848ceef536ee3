/*
 * Tests the person and group methods of the web service and the role checks in front of them. A
 * test first calls Grant, which puts the caller, person 1, into a new group carrying the behaviour
 * id the method checks. Revoke in finally deletes that group together with its memberships, its
 * nestings and any groups the test made. Groups are rows in tRole, person memberships are rows in
 * tRolePerson, and nestings are rows in tRoleRole, written by NewPerson, NewGroup and Nest.
 * Results are checked either against the service's answer or through direct queries with
 * ServiceDatabase.Scalar.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using Xunit;
using static Mimerex.Tests.WebService.ServiceDatabase;

namespace Mimerex.Tests.WebService
{
    public class PeopleAndGroupsTests
    {
        // RoleBehavior.BehaviorId: the person methods check AdministerPersons, the group methods MngUsr
        private const int AdministerPersons = 6, MngUsr = 4;

        [Fact]
        public void CreatePersonStoresThePersonAndAnAuditRecord()
        {
            int right = Grant(AdministerPersons);
            string login = Unique("login");
            try
            {
                // The service answers with the new person's id as text.
                int id = int.Parse(Service.Text("CreatePerson", ("fullName", "Jana Nová"), ("login", login), ("email", login + "@example.com"),
                    ("phone", "+420 123"), ("personalNumber", "PN-7")));
                // All five stored fields are read back as one |-joined string, so any one mismatch
                // fails the comparison.
                Assert.Equal("Jana Nová|" + login + "|" + login + "@example.com|+420 123|PN-7", ServiceDatabase.Scalar(
                    "SELECT sPerson + '|' + sPersonLogin + '|' + sPersonEmail + '|' + sPersonPhone + '|' + sPersonPersonalNumber FROM tPerson WHERE iPersonId = @p0", id));
                // The type 1 audit record is found through the login in its message and must also
                // hold the name and the new id.
                string audit = (string)ServiceDatabase.Scalar("SELECT Message FROM AuditLog WHERE MessageTypeId = 1 AND Message LIKE @p0", "%Login: " + login + "%");
                Assert.Contains("Name: Jana Nová", audit);
                Assert.Contains("ID: " + id, audit);

                // A name of only a space counts as empty and is rejected, even with a valid login.
                var fault = Assert.Throws<SoapFault>(() => Service.Call("CreatePerson", ("fullName", " "), ("login", login)));
                Assert.Contains("Name cannot be empty.", fault.Message);
            }
            finally
            {
                Revoke(right);
            }
        }

        [Fact]
        public void GetPersonListAnswersTheColumnsOfTheFilteredPersonsInOrder()
        {
            int right = Grant(AdministerPersons);
            string tag = Unique("list");
            // The second person has no email, which must come back as an empty column.
            int first = NewPerson(tag + " A", tag + "@example.com"), second = NewPerson(tag + " B", null);
            try
            {
                // columns, filterCondition and sorting are passed as SQL fragments, and each row
                // element's children are the column values in the requested order.
                var rows = Service.Call("GetPersonList", ("columns", "iPersonId, sPerson, sPersonEmail"), ("filterCondition", "sPerson LIKE '" + tag + "%'"),
                    ("sorting", "sPerson DESC")).Elements().Select(r => string.Join("|", r.Elements().Select(v => v.Value)));
                // DESC puts B before A, and B's null email becomes an empty string, which leaves a
                // trailing |.
                Assert.Equal(new[] { second + "|" + tag + " B|", first + "|" + tag + " A|" + tag + "@example.com" }, rows);
            }
            finally
            {
                Revoke(right);
            }
        }

        [Fact]
        public void AddAndRemovePersonToGroupChangeOneMembership()
        {
            int right = Grant(AdministerPersons);
            int person = NewPerson(Unique("member"), null), group = NewGroup(Unique("group"));
            try
            {
                // Adding the same membership twice must still leave exactly one row.
                Service.Call("AddPersonToGroup", ("personId", person), ("roleId", group));
                Service.Call("AddPersonToGroup", ("personId", person), ("roleId", group));
                Assert.Equal(1, Memberships(person, group));
                Assert.Equal("true", IsMember(person, group));

                Service.Call("RemovePersonFromGroup", ("personId", person), ("roleId", group));
                Assert.Equal(0, Memberships(person, group));
                Assert.Equal("false", IsMember(person, group));
            }
            finally
            {
                // Revoke is also given the test group, so that group and its membership rows are
                // removed.
                Revoke(right, group);
            }
        }

        [Fact]
        public void GroupMembershipIncludesTheGroupsThatHoldThePersonsGroups()
        {
            int right = Grant(AdministerPersons);
            string tag = Unique("nested");
            int person = NewPerson(tag, null), a = NewGroup(tag + "a"), b = NewGroup(tag + "b"), c = NewGroup(tag + "c"), member = NewGroup(tag + "m");
            // The person is a direct member of a; a sits in b, b sits in c, and member holds a,
            // because Nest takes the member first.
            ServiceDatabase.Scalar("INSERT INTO tRolePerson (liRolePersonRoleId, liRolePersonPersonId) VALUES (@p0, @p1)", a, person);
            Nest(a, b);
            Nest(b, c);
            Nest(member, a);
            try
            {
                // The list follows containment upward: a directly, b through a, c through b;
                // member only contains a and is not listed.
                Assert.Equal(new[] { a, b, c }, Service.Call("GetPersonGroupList", ("personId", person)).Elements().Select(e => int.Parse(e.Value)).OrderBy(i => i));
                Assert.Equal("true", IsMember(person, c));
                Assert.Equal("false", IsMember(person, member));
            }
            finally
            {
                Revoke(right, a, b, c, member);
            }
        }

        [Fact]
        public void CreateGroupStoresTheGroupThatGetGroupListAnswers()
        {
            int right = Grant(MngUsr);
            string name = Unique("group");
            int group = int.Parse(Service.Text("CreateGroup", ("name", name), ("description", "Night shift")));
            try
            {
                // The stored row must carry the name and the description in sDesc.
                Assert.Equal(name, ServiceDatabase.Scalar("SELECT sRole FROM tRole WHERE iRoleId = @p0 AND sDesc = 'Night shift'", group));
                // Groups are matched by their Id child in the service namespace, and Single fails
                // if the group is missing or listed twice.
                XElement info = Service.Call("GetGroupList").Elements().Single(g => (int)g.Element(Service.Ns + "Id") == group);
                Assert.Equal(name + "|Night shift", info.Element(Service.Ns + "Name").Value + "|" + info.Element(Service.Ns + "Description").Value);
            }
            finally
            {
                Revoke(right, group);
            }
        }

        [Fact]
        public void DeleteGroupRemovesItsMembershipsAndAuditsItsRemovalFromEachParentGroup()
        {
            int right = Grant(MngUsr);
            string name = Unique("deleted");
            int group = NewGroup(name), parentA = NewGroup(name + "-a"), parentB = NewGroup(name + "-b"), child = NewGroup(name + "-c");
            // The group sits in two parents and holds one child group and one person.
            Nest(group, parentA);
            Nest(group, parentB);
            Nest(child, group);
            ServiceDatabase.Scalar("INSERT INTO tRolePerson (liRolePersonRoleId, liRolePersonPersonId) VALUES (@p0, @p1)", group, NewPerson(name, null));
            try
            {
                Service.Call("DeleteGroup", ("roleId", group));
                // Afterwards no row in tRole or tRolePerson may refer to the group, and no row in
                // tRoleRole in either column.
                Assert.Equal(0, ServiceDatabase.Scalar(@"SELECT (SELECT COUNT(*) FROM tRole WHERE iRoleId = @p0) + (SELECT COUNT(*) FROM tRolePerson WHERE liRolePersonRoleId = @p0)
                    + (SELECT COUNT(*) FROM tRoleRole WHERE liRoleRoleRoleId = @p0 OR liRoleRoleMemberRoleId = @p0)", group));
                // Each parent gets exactly one type 0 audit record naming the deleted group and
                // then that parent.
                foreach (string parent in new[] { name + "-a", name + "-b" })
                {
                    Assert.Equal(1, ServiceDatabase.Scalar("SELECT COUNT(*) FROM AuditLog WHERE MessageTypeId = 0 AND Message LIKE @p0",
                        "Group/person: " + name + "%Group name: " + parent + "%"));
                }
            }
            finally
            {
                // The deleted group itself is left out because DeleteGroup already removed it.
                Revoke(right, parentA, parentB, child);
            }
        }

        [Fact]
        public void LogAuditRecordStoresTheTypeThePropertiesAndTheClientAddress()
        {
            string tag = Unique("audit");
            // properties is an array of KeyValue elements built by KeyValue.
            Service.Call("LogAuditRecord", ("messageType", 1), ("properties", new[] { KeyValue("Ticket", tag), KeyValue("Note", "checked") }));
            // The record is found by caller person 1, type 1 and a message that begins with the
            // first property.
            string message = (string)ServiceDatabase.Scalar("SELECT Message FROM AuditLog WHERE MessageTypeId = 1 AND PersonId = 1 AND Message LIKE @p0", "Ticket: " + tag + "%");
            // The message holds the properties as "Key: Value" lines in the given order, then the
            // client address; lines may end in CRLF, so the trailing \r is trimmed.
            Assert.Equal(new[] { "Ticket: " + tag, "Note: checked", "WS client address: 127.0.0.1" }, message.Split('\n').Select(l => l.TrimEnd('\r')));
        }

        [Fact]
        public void EachMethodIsRefusedToACallerWithoutTheRoleItChecks()
        {
            // The same name is used by every create call, so the final count can show that nothing
            // was stored.
            string name = Unique("refused");
            (string, (string, object)[])[] personCalls =
            {
                ("CreatePerson", new (string, object)[] { ("fullName", name) }),
                ("GetPersonList", new (string, object)[] { ("columns", "iPersonId"), ("filterCondition", ""), ("sorting", "") }),
                ("GetPersonGroupList", new (string, object)[] { ("personId", 1) }),
                ("AddPersonToGroup", new (string, object)[] { ("personId", 1), ("roleId", -1) }),
                ("IsPersonMemberOfGroup", new (string, object)[] { ("personId", 1), ("roleId", -1) }),
                ("RemovePersonFromGroup", new (string, object)[] { ("personId", 1), ("roleId", -1) }),
            }, groupCalls =
            {
                ("GetGroupList", new (string, object)[0]),
                ("CreateGroup", new (string, object)[] { ("name", name) }),
                ("DeleteGroup", new (string, object)[] { ("roleId", -1) }),
            };
            // Person methods run with only MngUsr granted, and group methods with only
            // AdministerPersons.
            foreach (var (calls, otherRole) in new[] { (personCalls, MngUsr), (groupCalls, AdministerPersons) })
            {
                int right = Grant(otherRole);
                try
                {
                    foreach (var (method, parameters) in calls)
                    {
                        // Every call must raise a SoapFault whose message reports missing
                        // permission.
                        Assert.Contains("User does not have permission", Assert.Throws<SoapFault>(() => Service.Call(method, parameters)).Message);
                    }
                }
                finally
                {
                    Revoke(right);
                }
            }
            // Neither CreatePerson nor CreateGroup may have stored a row under the name.
            Assert.Equal(0, ServiceDatabase.Scalar("SELECT (SELECT COUNT(*) FROM tPerson WHERE sPerson = @p0) + (SELECT COUNT(*) FROM tRole WHERE sRole = @p0)", name));
        }

        private static string Unique(string prefix)
        {
            // Eight hex characters of a new GUID keep names apart between tests and between runs.
            return prefix + Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        private static int NewPerson(string name, string email)
        {
            return Insert("INSERT INTO tPerson (sPerson, sPersonEmail) VALUES (@p0, @p1)", name, email);
        }

        private static int NewGroup(string name, int behavior = 0)
        {
            // A behaviour of 0 stores NULL, so ordinary groups carry no behaviour, while Grant
            // passes a real one.
            return Insert("INSERT INTO tRole (sRole, RoleBehaviorId) VALUES (@p0, " + (behavior == 0 ? "NULL" : behavior.ToString()) + ")", name);
        }

        private static void Nest(int member, int group)
        {
            // The member comes first in the arguments but goes into liRoleRoleMemberRoleId, while
            // the containing group goes into liRoleRoleRoleId.
            ServiceDatabase.Scalar("INSERT INTO tRoleRole (liRoleRoleRoleId, liRoleRoleMemberRoleId) VALUES (@p0, @p1)", group, member);
        }

        /// <summary>
        /// Makes the calling person (SecretKeyAuth.PersonId 1) a member of a new group with the behaviour; returns the group.
        /// </summary>
        private static int Grant(int behavior)
        {
            int group = NewGroup(Unique("right"), behavior);
            ServiceDatabase.Scalar("INSERT INTO tRolePerson (liRolePersonRoleId, liRolePersonPersonId) VALUES (@p0, 1)", group);
            return group;
        }

        private static void Revoke(params int[] groups)
        {
            // The ids are joined with commas into the IN lists; memberships are deleted first,
            // then nestings in either direction, then the groups.
            string ids = string.Join(",", groups);
            ServiceDatabase.Scalar("DELETE FROM tRolePerson WHERE liRolePersonRoleId IN (" + ids + "); DELETE FROM tRoleRole WHERE liRoleRoleRoleId IN (" + ids
                + ") OR liRoleRoleMemberRoleId IN (" + ids + "); DELETE FROM tRole WHERE iRoleId IN (" + ids + ")");
        }

        private static int Memberships(int person, int group)
        {
            // Counting rows instead of testing existence lets a duplicate membership show up as 2.
            return (int)ServiceDatabase.Scalar("SELECT COUNT(*) FROM tRolePerson WHERE liRolePersonPersonId = @p0 AND liRolePersonRoleId = @p1", person, group);
        }

        private static string IsMember(int person, int group)
        {
            // The answer text is "true" or "false".
            return Service.Text("IsPersonMemberOfGroup", ("personId", person), ("roleId", group));
        }

        private static XElement KeyValue(string key, string value)
        {
            // Every element is created in the service namespace so that the request matches what
            // the service expects.
            return new XElement(Service.Ns + "KeyValue", new XElement(Service.Ns + "Key", key), new XElement(Service.Ns + "Value", value));
        }
    }
}
