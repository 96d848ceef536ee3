namespace Mimerex.Hd
{
    /// <summary>
    /// Files attached to acts (imported by `using static` in the web service; no member used yet).
    /// </summary>
    public class AttachmentFile
    {
    }
}
