namespace Mimerex.API.ExternService.WebService.Model
{
    /// <summary>
    /// A group of persons (tRole) as the web service returns it.
    /// </summary>
    public class GroupInfo
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        /// <summary>
        /// Kept next to the full constructor so the type can still be created without arguments and
        /// then filled property by property.
        /// </summary>
        public GroupInfo()
        {
        }

        public GroupInfo(int id, string name, string description)
        {
            Id = id;
            Name = name;
            Description = description;
        }
    }
}
