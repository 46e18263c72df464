namespace Garretia.Client.Models
{
    /// <summary>
    /// A UI language and the start page of the product site in it.
    /// </summary>
    public class Language
    {
        public string Code { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string WindowsUrl { get; set; } = string.Empty;

        // The combo boxes bind these with no DisplayMemberPath, so this is the text they show.
        public override string ToString() => Name;
    }
}
