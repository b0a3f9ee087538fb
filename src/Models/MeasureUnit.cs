namespace BillingApp.Models;

public class MeasureUnit
{
    public int UnitId { get; set; }
    /// <summary>Stored trimmed and upper-cased, e.g. KG.</summary>
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public int SortOrder { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTime CreatedDate { get; set; }
    public DateTime LastUpdated { get; set; }

    /// <summary>"KG - Kilogram", or the code alone when there is no name.</summary>
    public string DisplayLabel => string.IsNullOrWhiteSpace(Name) ? Code : $"{Code} - {Name}";
}
