namespace Mimerex.API.Common
{
    /// <summary>
    /// Helpers of the product library (named by an alias in the web service, no member used yet).
    /// </summary>
    public static class Utils
    {
    }
}
