namespace Mimerex.API.ExternService.WebService.Model
{
    /// <summary>
    /// A named value passed to the web service.
    /// </summary>
    public class KeyValue
    {
        /// <summary>
        /// Neither Key nor Value is checked here, so null or empty strings pass on unchanged.
        /// </summary>
        public string Key { get; set; }

        public string Value { get; set; }
    }
}
