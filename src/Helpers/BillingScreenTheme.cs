using System.Drawing;

namespace BillingApp.Helpers;

/// <summary>
/// Billing / cart / payment chrome — lighter palette on royal blue + gray bases,
/// <strong>plus</strong> a pale azure panel layer so the bill body reads lighter than the barcode header strip
/// without going as stark as flat white.
/// </summary>
public static class BillingScreenTheme
{
    /// <summary>Header band — royal blue stays readable.</summary>
    public static Color HeaderBack => Color.FromArgb(28, 58, 112);

    /// <summary>
    /// Slightly darker than HeaderBack so the strip stands apart from the header band.
    /// </summary>
    public static Color HeaderStripBack => Color.FromArgb(22, 48, 92);

    public static Color HeaderFore => Color.White;

    /// <summary>
    /// Light blue for secondary text on the dark header colours.
    /// </summary>
    public static Color HeaderMuted => Color.FromArgb(190, 210, 240);

    /// <summary>Cart scrollable / window backdrop (pale blue-tinted neutral — contrasts clearly vs <see cref="HeaderBack"/>).</summary>
    public static Color ContentBack => Color.FromArgb(228, 241, 252);

    /// <summary>Cart outer rounded region + empty-state helper/placeholder rows.</summary>
    public static Color PanelCard => Color.FromArgb(214, 234, 250);

    /// <summary>Payment panel background — tier-2 wash so the right rail reads separate from center spacing.</summary>
    public static Color PaymentPanelBack => Color.FromArgb(220, 236, 248);

    /// <summary>Primary text on the lighter ramp (sufficient contrast).</summary>
    public static Color TextDark => Color.FromArgb(18, 42, 78);

    /// <summary>
    /// Stronger border; BorderSoft is the lighter one used on pale surfaces.
    /// </summary>
    public static Color BorderBlue => Color.FromArgb(64, 120, 190);

    public static Color BorderSoft => Color.FromArgb(160, 195, 225);

    public static Color GridHeaderBack => Color.FromArgb(28, 72, 138);

    public static Color GridHeaderFore => Color.White;

    public static Color GridLine => Color.FromArgb(170, 200, 230);

    /// <summary>
    /// Alternate row tint, close to ContentBack but distinct from it.
    /// </summary>
    public static Color GridAltRow => Color.FromArgb(236, 246, 255);

    /// <summary>
    /// Selection colour, darker than the alternate row so selected rows stay visible.
    /// </summary>
    public static Color GridSelectionBack => Color.FromArgb(180, 215, 255);

    public static Color PrimaryBlue => Color.FromArgb(32, 99, 186);

    /// <summary>Cart toolbar / pale-blue surface strips.</summary>
    public static Color PrimaryBlueLight => Color.FromArgb(230, 242, 255);

    public static Color AccentGreen => Color.FromArgb(40, 160, 85);

    /// <summary>
    /// Darker green, reused by BalancePositiveFore.
    /// </summary>
    public static Color AccentGreenDark => Color.FromArgb(28, 120, 65);

    /// <summary>
    /// Red foreground for discount figures.
    /// </summary>
    public static Color DiscountFore => Color.FromArgb(200, 50, 50);

    /// <summary>Positive balance readout color in the customer panel.</summary>
    public static Color BalancePositiveFore => AccentGreenDark;

    /// <summary>Selected tab pill.</summary>
    public static Color TabSelectedTop => Color.FromArgb(70, 130, 220);

    /// <summary>
    /// Bottom colour of the selected tab pill; with TabSelectedTop it runs from lighter to darker
    /// blue.
    /// </summary>
    public static Color TabSelectedBottom => Color.FromArgb(35, 85, 175);

    public static Color TabSelectedBorder => Color.FromArgb(20, 60, 140);
}
