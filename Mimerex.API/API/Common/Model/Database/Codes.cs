namespace Mimerex.API.Common.Model.Database
{
    /// <summary>
    /// Behaviours of roles (tRole.RoleBehaviorId).
    /// </summary>
    public class RoleBehavior
    {
        /// <summary>
        /// Values are tRole.RoleBehaviorId ids; only the listed ids are known here.
        /// </summary>
        public enum BehaviorId
        {
            Administrator = 3,
            MngUsr = 4,
            AdministrationSettings = 5,
            AdministerPersons = 6,
        }
    }

    /// <summary>
    /// Marks of acts.
    /// </summary>
    public class ActMark
    {
        public enum ActMarkId
        {
            Start = 1,
        }
    }

    /// <summary>
    /// Kinds of ticket alerts (TicketAlert.TicketAlertTypeId; 0 is an inactivity alert).
    /// </summary>
    public enum TicketAlertType
    {
        /// <summary>
        /// Numbering starts at 1 because 0 is the inactivity alert, which has no member here.
        /// </summary>
        Deadline = 1,
        FirstReaction = 2,
        InternalTarget = 3,
    }
}
