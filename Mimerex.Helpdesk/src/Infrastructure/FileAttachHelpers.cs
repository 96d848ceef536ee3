namespace Mimerex.Helpdesk.Infrastructure
{
    /// <summary>
    /// Helpers for attached files (imported by `using static` in the web service; no member used yet).
    /// </summary>
    public static class FileAttachHelpers
    {
    }
}
