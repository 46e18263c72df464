/*
 * Holds one driver update entry; each text property starts as an empty string rather than null.
 */
namespace Garretia.Client;

public class DriverUpdateItem
{
    public string Title { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string Severity { get; set; } = string.Empty;
}
