/*
 * License record holding a validity window, a trial-expired flag, a trial length that defaults to
 * 14 days, and an optional last-checked time.
 */
namespace BillingApp.Models
{
    public class AppLicense
    {
        public int Id { get; set; }

        public DateTime ValidFromDate { get; set; }
        public DateTime ValidToDate { get; set; }

        public bool IsTrialExpired { get; set; }

        public int TrialDays { get; set; } = 14;

        public DateTime? LastCheckedDate { get; set; }
    }
}
