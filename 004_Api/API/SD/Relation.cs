using System;

namespace Mimerex.API.SD
{
    /// <summary>
    /// Relations between tickets.
    /// </summary>
    public static class Relation
    {
        public static int Create(int beginTicketId, int endTicketId, int relationTypeId, int personId)
        {
            throw new NotImplementedException("issue 9");
        }
    }
}
