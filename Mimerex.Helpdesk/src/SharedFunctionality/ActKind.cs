namespace Mimerex.Helpdesk.SharedFunctionality
{
    /// <summary>
    /// Kinds of acts (tAct.liActKindId) as the web service's queries name them.
    /// </summary>
    public enum ActKind
    {
        /// <summary>A record of an operation on the ticket (state change, passing...), not a message of a person.</summary>
        Messaged = 9,
    }
}
