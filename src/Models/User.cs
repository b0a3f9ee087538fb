namespace BillingApp.Models;

/// <summary>
/// A local user row; sign-in goes through the portal, which keeps this row's role and approval.
/// </summary>
public class User
{
    public int UserId { get; set; }
    public string Username { get; set; } = "";
    public string PasswordHash { get; set; } = "";
    /// <summary>Admin | SuperAdmin</summary>
    public string Role { get; set; } = "Admin";
    public bool IsApproved { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTime CreatedDate { get; set; }
    public DateTime? LastLogin { get; set; }
}
