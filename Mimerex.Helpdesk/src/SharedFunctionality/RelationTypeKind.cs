namespace Mimerex.Helpdesk.SharedFunctionality
{
    /// <summary>
    /// Kinds of ticket relations (TicketRelationTypeId).
    /// </summary>
    public enum RelationTypeKind
    {
        /// <summary>The begin ticket is the parent of the end ticket.</summary>
        ParentOf = 2,

        /// <summary>The begin ticket blocks the end ticket.</summary>
        Blocked = 4,
    }
}
