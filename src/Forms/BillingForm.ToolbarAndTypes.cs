/*
 * Adds toolbar buttons to the billing toolbar flow panel, draws frames around controls while a
 * panel paints, and declares the nested types that hold each bill tab's state and its held
 * snapshot. Each Add method hands the button to ConfigureBillingToolbarButton with a different
 * kind and then appends it, so buttons appear in call order. The frame helpers share one
 * FramePaintContext that bundles the panel, its paint arguments and the pen, passed by ref.
 * HoldBillSnapshot and HoldBillLineSnapshot carry a subset of BillingTabState together with the
 * bill's line items.
 */
using BillingApp.Helpers;
using BillingApp.Models;
using BillingApp.Services;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace BillingApp.Forms
{
    public partial class BillingForm : Form
    {
        /// <summary>
        /// The Add methods differ only in the kind they pass. A null button is ignored and nothing
        /// is added. Icon buttons always get empty text, so only the tooltip describes them.
        /// </summary>
        private void AddBillingToolbarIconButton(Button btn, string tooltip)
        {
            if (btn == null) return;
            ConfigureBillingToolbarButton(btn, string.Empty, tooltip, BillingToolbarButtonKind.Icon);
            flpBillingToolbar.Controls.Add(btn);
        }

        private void AddBillingToolbarShareButton(Button btn, string text, string tooltip)
        {
            if (btn == null) return;
            ConfigureBillingToolbarButton(btn, text, tooltip, BillingToolbarButtonKind.Share);
            flpBillingToolbar.Controls.Add(btn);
        }

        private void AddBillingToolbarActionButton(Button btn, string text, string tooltip)
        {
            if (btn == null) return;
            ConfigureBillingToolbarButton(btn, text, tooltip, BillingToolbarButtonKind.Action);
            flpBillingToolbar.Controls.Add(btn);
        }

        /// <summary>Frame around a control rect in panel coordinates.</summary>
        private static void DrawFrameOnPanel(Control ctrl, int padX, int padY, ref FramePaintContext b)
        {
            // Only direct children of the panel are framed, since their Left/Top are already panel
            // coordinates; deeper controls go through DrawFrameOnNestedPanel.
            if (ctrl == null || !ctrl.Visible || ctrl.Parent != b.panel) return;
            // Left and top are clamped to 0. Width and height are capped so the frame ends at the
            // panel's client edge. For example, with Left 20, padX 6, width 100 and a panel 110
            // wide, x is 14 and width is min(96, 112), which is 96.
            var r = new Rectangle(
                Math.Max(0, ctrl.Left - padX),
                Math.Max(0, ctrl.Top - padY),
                Math.Min(b.panel.ClientSize.Width - Math.Max(0, ctrl.Left - padX), ctrl.Width + padX * 2),
                Math.Min(b.panel.ClientSize.Height - Math.Max(0, ctrl.Top - padY), ctrl.Height + padY * 2));
            // A frame 2 px or less in either direction is skipped rather than drawn as a line or
            // dot.
            if (r.Width > 2 && r.Height > 2)
                b.e.Graphics.DrawRectangle(b.pen, r);
        }

        /// <summary>
        /// Default padding is 6 px horizontally and 4 px vertically.
        /// </summary>
        private static void DrawFrameOnPanel(Control ctrl, ref FramePaintContext b)
        {
            DrawFrameOnPanel(ctrl, 6, 4, ref b);
        }

        /// <summary>Same as <see cref="DrawFrameOnPanel(Control, int, int, ref FramePaintContext)"/> but for controls nested anywhere inside the panel.</summary>
        private static void DrawFrameOnNestedPanel(Control ctrl, int padX, int padY, ref FramePaintContext b)
        {
            if (ctrl == null || !ctrl.Visible) return;
            // Walks up the parent chain until the panel is found; a control outside the
            // panel gets no frame.
            for (Control? p = ctrl.Parent; p != null; p = p.Parent)
            {
                if (p != b.panel) continue;
                // Going through screen coordinates gives the control's rectangle relative to the
                // panel, however deep the nesting.
                var scr = ctrl.RectangleToScreen(new Rectangle(0, 0, ctrl.Width, ctrl.Height));
                var inPanel = b.panel.RectangleToClient(scr);
                var r = new Rectangle(inPanel.Left - padX, inPanel.Top - padY, inPanel.Width + padX * 2, inPanel.Height + padY * 2);
                // Intersect clips the frame to the panel on every side. If there is no overlap the
                // result is empty, and the size check below skips it.
                r.Intersect(new Rectangle(0, 0, b.panel.ClientSize.Width, b.panel.ClientSize.Height));
                if (r.Width > 2 && r.Height > 2)
                    b.e.Graphics.DrawRectangle(b.pen, r);
                // Stops at the first ancestor that is the panel.
                break;
            }
        }

        /// <summary>
        /// Default padding is 6 px horizontally and 5 px vertically, one more vertically than the
        /// direct-child overload.
        /// </summary>
        private static void DrawFrameOnNestedPanel(Control ctrl, ref FramePaintContext b)
        {
            DrawFrameOnNestedPanel(ctrl, 6, 5, ref b);
        }

        /// <summary>Strips icon glyph ink (e.g. flaky 🔔 in emoji-capable fonts); keeps toolbar action chrome text-only.</summary>
        internal static void ApplyTextOnlyToolbarChrome(Button? b, string text)
        {
            // A null button is ignored. Clearing Image leaves only the text. Each call creates a
            // new 9 pt bold Segoe UI font.
            if (b == null) return;
            b.Image = null;
            b.Text = text;
            b.TextAlign = ContentAlignment.MiddleCenter;
            b.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            b.ForeColor = BillingScreenTheme.PrimaryBlue;
            // With visual styles off, the button paints its own BackColor instead of the system
            // style background.
            b.UseVisualStyleBackColor = false;
        }

        /// <summary>
        /// Passing this struct by ref lets one context be shared across many frame calls without
        /// copying it.
        /// </summary>
        private struct FramePaintContext
        {
            public Control panel;
            public PaintEventArgs e;
            public Pen pen;
        }

        /// <summary>
        /// The private constructor makes Instance the only object of this type, so a value can be
        /// recognized by a type check or by reference.
        /// </summary>
        private sealed class NoCustomerItem
        {
            private NoCustomerItem() { }
            public static readonly NoCustomerItem Instance = new NoCustomerItem();
        }

        /// <summary>
        /// Built the same way as NoCustomerItem: Instance is the only object of the type.
        /// </summary>
        private sealed class NoPaymentModeItem
        {
            private NoPaymentModeItem() { }
            public static readonly NoPaymentModeItem Instance = new NoPaymentModeItem();
        }

        /// <summary>
        /// Primary is not passed by any of the Add methods here.
        /// </summary>
        private enum BillingToolbarButtonKind { Icon, Share, Action, Primary }

        /// <summary>One open bill tab: its grid and search box, amounts, customer and share choices.</summary>
        private sealed class BillingTabState
        {
            public DataGridView? Grid { get; set; }
            public Controls.BillingSpEditorOverlay? SpEditor { get; set; }
            public TextBox? SearchTextBox { get; set; }
            public ListBox? SuggestionList { get; set; }
            public string TabRandomLabel { get; set; } = "";
            public bool GridAddBusy { get; set; }
            public int? SelectedCustomerId { get; set; }
            public Customer? SelectedCustomer { get; set; }
            public int? SelectedPaymentModeId { get; set; }
            public decimal PaymentFeePercent { get; set; }
            public decimal PaymentFeeAmount { get; set; }
            public decimal TotalAmount { get; set; }
            public bool DiscountIsPercent { get; set; }
            public decimal DiscountPercent { get; set; }
            public decimal DiscountAmount { get; set; }
            public decimal RoundOffAmount { get; set; }
            public decimal FinalAmount { get; set; }
            public decimal PaidInputValue { get; set; }
            public bool IsCredit { get; set; }
            public decimal RedeemedPoints { get; set; }
            public decimal RewardDiscountAmount { get; set; }
            public decimal PriorBalanceAtSelection { get; set; }
            public decimal PriorBalanceRepayment { get; set; }
            public int? PriorBalanceLastCustomerId { get; set; }
            public bool SendPrint { get; set; }
            public bool SendSms { get; set; }
            public bool SendWhatsApp { get; set; }
            public bool DeliveryVanSelected { get; set; }
            public int? HoldBillId { get; set; }
            public string? HoldCode { get; set; }
            public int? EditingInvoiceId { get; set; }
            public string? EditingParentBillNumber { get; set; }
            /// <summary>
            /// Maps an int key to a decimal amount. The property is null when no dictionary has
            /// been assigned.
            /// </summary>
            public Dictionary<int, decimal>? EditingReleasedQtyByProductId { get; set; }
        }

        /// <summary>
        /// TypeId is nullable, so an option may have no type id. Key and DisplayName start as empty
        /// strings, never null.
        /// </summary>
        private class SpecialPriceOption
        {
            public string Key { get; set; } = "";
            public string DisplayName { get; set; } = "";
            public int? TypeId { get; set; }
            public decimal Price { get; set; }
        }

        /// <summary>
        /// Holds the tab's lines and its customer, payment mode, discount, paid, credit, share,
        /// reward and prior-balance values. It leaves out the controls and the computed amounts
        /// such as TotalAmount, FinalAmount, RoundOffAmount and the payment fee values. Lines
        /// starts as an empty list.
        /// </summary>
        private sealed class HoldBillSnapshot
        {
            public List<HoldBillLineSnapshot> Lines { get; set; } = new List<HoldBillLineSnapshot>();
            public int? SelectedCustomerId { get; set; }
            public int? SelectedPaymentModeId { get; set; }
            public bool DiscountIsPercent { get; set; }
            public decimal DiscountPercent { get; set; }
            public decimal DiscountAmount { get; set; }
            public decimal PaidInputValue { get; set; }
            public bool IsCredit { get; set; }
            public bool SendPrint { get; set; }
            public bool SendSms { get; set; }
            public bool SendWhatsApp { get; set; }
            public bool DeliveryVanSelected { get; set; }
            public decimal RedeemedPoints { get; set; }
            public decimal RewardDiscountAmount { get; set; }
            public decimal PriorBalanceAtSelection { get; set; }
            public decimal PriorBalanceRepayment { get; set; }
            public int? PriorBalanceLastCustomerId { get; set; }
        }

        /// <summary>
        /// MRP, PurchasePrice and the special-price fields are nullable, so a line can be stored
        /// without them. ProductId and Qty are always present.
        /// </summary>
        private sealed class HoldBillLineSnapshot
        {
            public int ProductId { get; set; }
            public decimal Qty { get; set; }
            public decimal? MRP { get; set; }
            public decimal? PurchasePrice { get; set; }
            public string? SpSelector { get; set; }
            public decimal? SpRate { get; set; }
            public string? SpecialPrice { get; set; }
        }
    }
}
