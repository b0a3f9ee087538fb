namespace BillingApp.Forms;

/// <summary>Barcodes for loose (non-branded) products.</summary>
public class BarcodeGeneratorForm : Form
{
}
