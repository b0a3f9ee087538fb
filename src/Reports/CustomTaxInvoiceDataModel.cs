/*
 * Init-only data carriers for a tax invoice. A request holds shop, customer, date, total and bank
 * fields, together with read-only lists of item lines and GST summary rows that each carry an Hsn
 * string and tax amounts. No calculation happens here; every amount arrives already computed.
 */
namespace BillingApp.Reports;

public sealed class CustomTaxInvoiceLine
{
    public int Serial { get; init; }
    public string ItemName { get; init; } = "";
    public string Hsn { get; init; } = "";
    public decimal Qty { get; init; }
    public decimal Rate { get; init; }
    public decimal CgstPct { get; init; }
    public decimal SgstPct { get; init; }
    public decimal CgstAmt { get; init; }
    public decimal SgstAmt { get; init; }
    /// <summary>
    /// LineTotal and TaxableAmount are stored as given alongside the rates and tax amounts, and
    /// none is derived from another.
    /// </summary>
    public decimal LineTotal { get; init; }
    public decimal TaxableAmount { get; init; }
}

public sealed class CustomTaxInvoiceGstRow
{
    public string Hsn { get; init; } = "";
    public decimal Taxable { get; init; }
    public decimal CgstRate { get; init; }
    public decimal CgstAmt { get; init; }
    public decimal SgstRate { get; init; }
    public decimal SgstAmt { get; init; }
    public decimal TotalTax { get; init; }
}

public sealed class CustomTaxInvoiceRequest
{
    public string ShopName { get; init; } = "";
    /// <summary>
    /// ShopAddress, ShopMobile, LogoPath and the other strings without an initializer stay null
    /// when not set. ShopName and InvoiceNumber default to "".
    /// </summary>
    public string ShopAddress { get; init; }
    public string ShopMobile { get; init; }
    public string LogoPath { get; init; }
    public string InvoiceNumber { get; init; } = "";
    public DateTime BillDate { get; init; }
    public DateTime DueDate { get; init; }
    public string CustomerName { get; init; }
    public string CustomerAddress { get; init; }
    public string CustomerMobile { get; init; }
    /// <summary>
    /// Both lists default to empty arrays, so a request built without them can be enumerated
    /// without a null check.
    /// </summary>
    public IReadOnlyList<CustomTaxInvoiceLine> Lines { get; init; } = Array.Empty<CustomTaxInvoiceLine>();
    public IReadOnlyList<CustomTaxInvoiceGstRow> GstRows { get; init; } = Array.Empty<CustomTaxInvoiceGstRow>();
    public decimal DiscountAmount { get; init; }
    public decimal RewardDiscountAmount { get; init; }
    public decimal FinalAmount { get; init; }
    public decimal ActualPaidForReceipt { get; init; }
    public decimal RoundOffAmount { get; init; }
    /// <summary>
    /// This defaults to true, so the GST tables are on unless a caller sets the flag to false.
    /// </summary>
    public bool ShowGstTables { get; init; } = true;
    public string BankName { get; init; }
    public string BankIfsc { get; init; }
    public string BankAccount { get; init; }
    public string BankHolderName { get; init; }
    public string SignaturePath { get; init; }
    public bool ShowPaidBalanceOnReceipt { get; init; }
}
