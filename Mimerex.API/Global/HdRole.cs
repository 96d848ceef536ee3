namespace Mimerex.Global
{
    /// <summary>
    /// Roles in a ticket (tSlaAlertRule.liInactiveRoleStringId; 0 is none).
    /// </summary>
    public enum HdRole
    {
        /// <summary>
        /// These numbers are stored in the database; renumbering changes the meaning of stored
        /// roles.
        /// </summary>
        Solver = 1,
        Operator = 2,
        Requester = 3,
    }
}
