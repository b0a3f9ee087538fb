/*
 * A four-tab screen for milk coupon types, issued coupons, daily deliveries and the impact report.
 * Load fills the product and customer combos first and only then loads the types and deliveries.
 * LoadTypesAsync needs the product items to name each type's product. The cached _types list
 * supplies type names to the coupon and due-delivery grids, so types must load before those grids.
 * Each tab's action validates its inputs through Refuse, writes through a repository, then reloads
 * the affected grids. Choosing a customer reloads that customer's coupons, and changing the
 * delivery date reloads the due and delivered lists.
 */
using BillingApp.Helpers;
using BillingApp.Models;
using BillingApp.Repositories;
using BillingApp.Services;

namespace BillingApp.Forms
{
    /// <summary>
    /// Milk coupons: the coupon types, coupons issued per customer, the day's due deliveries and
    /// recording them, and the coupon impact report.
    /// </summary>
    public class MilkCouponReportForm : Form
    {
        private readonly TextBox _txtCode = new() { Name = "txtCode", Width = 70 };
        private readonly TextBox _txtName = new() { Name = "txtTypeName", Width = 150 };
        private readonly ComboBox _cmbProduct = NewCombo("cmbProduct", "ProductName");
        /// <summary>
        /// The price runs from the NumericUpDown default minimum of 0 up to 100,000, with two
        /// decimals.
        /// </summary>
        private readonly NumericUpDown _numPrice = new() { Name = "numPrice", Maximum = 100_000, DecimalPlaces = 2, Width = 80 };
        /// <summary>
        /// A delivery every 1 to 365 days.
        /// </summary>
        private readonly NumericUpDown _numFrequency = new() { Name = "numFrequency", Minimum = 1, Maximum = 365, Width = 55 };
        /// <summary>
        /// The duration is 1 to 3650 days, defaulting to 30; IssueAsync uses it to compute a
        /// coupon's end date.
        /// </summary>
        private readonly NumericUpDown _numDuration = new() { Name = "numDuration", Minimum = 1, Maximum = 3650, Value = 30, Width = 65 };
        private readonly DataGridView _gridTypes = NewGrid("gridTypes");

        private readonly ComboBox _cmbCustomer = NewCombo("cmbCustomer", "Name");
        private readonly ComboBox _cmbType = NewCombo("cmbType", "Name");
        private readonly DateTimePicker _dtStart = new() { Name = "dtStart", Format = DateTimePickerFormat.Short, Width = 110 };
        private readonly NumericUpDown _numPaid = new() { Name = "numPaid", Maximum = 1_000_000, DecimalPlaces = 2, Width = 90 };
        private readonly DataGridView _gridCoupons = NewGrid("gridCoupons");

        private readonly DateTimePicker _dtDelivery = new() { Name = "dtDelivery", Format = DateTimePickerFormat.Short, Width = 110 };
        private readonly DataGridView _gridDue = NewGrid("gridDue");
        private readonly DataGridView _gridDelivered = NewGrid("gridDelivered");

        /// <summary>
        /// The default is the first day of the current month: on the 17th, AddDays(1 - 17) goes
        /// back 16 days to the 1st.
        /// </summary>
        private readonly DateTimePicker _dtFrom = new() { Name = "dtImpactFrom", Format = DateTimePickerFormat.Short, Width = 110, Value = DateTime.Today.AddDays(1 - DateTime.Today.Day) };
        private readonly DateTimePicker _dtTo = new() { Name = "dtImpactTo", Format = DateTimePickerFormat.Short, Width = 110 };
        private readonly ComboBox _cmbImpactType = NewCombo("cmbImpactType", "Name");
        private readonly DataGridView _gridImpact = NewGrid("gridImpact");

        /// <summary>
        /// The last loaded coupon types, used to turn a CouponTypeId into a name in the other
        /// grids.
        /// </summary>
        private List<MilkCouponType> _types = new();
        /// <summary>
        /// The due rows in the same order as they are bound to _gridDue, so a grid row index picks
        /// the matching item.
        /// </summary>
        private List<MilkCouponDueDelivery> _due = new();

        public MilkCouponReportForm()
        {
            Text = "Milk Coupons";
            UITheme.ApplyForm(this);
            var tabs = new TabControl { Name = "tabs", Dock = DockStyle.Fill };
            tabs.TabPages.Add(Page("Coupon types", _gridTypes, ("Code", _txtCode), ("Name", _txtName), ("Milk product", _cmbProduct),
                ("Price / packet", _numPrice), ("Every (days)", _numFrequency), ("For (days)", _numDuration),
                ("", ActionButton("btnAddType", "Add type", AddTypeAsync))));
            tabs.TabPages.Add(Page("Coupons", _gridCoupons, ("Customer", _cmbCustomer), ("Type", _cmbType), ("Start", _dtStart),
                ("Paid", _numPaid), ("", ActionButton("btnIssue", "Issue coupon", IssueAsync))));
            var deliveries = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal };
            // Each grid is added before its Top label, so the label docks first and the grid fills
            // the rest of its panel.
            deliveries.Panel1.Controls.AddRange(new Control[] { _gridDue, new Label { Text = "Due", Dock = DockStyle.Top, Font = UITheme.HeaderFont } });
            deliveries.Panel2.Controls.AddRange(new Control[] { _gridDelivered, new Label { Text = "Delivered", Dock = DockStyle.Top, Font = UITheme.HeaderFont } });
            tabs.TabPages.Add(Page("Deliveries", deliveries, ("Date", _dtDelivery),
                ("", ActionButton("btnRecord", "Record delivery", RecordDeliveryAsync))));
            tabs.TabPages.Add(Page("Impact report", _gridImpact, ("From", _dtFrom), ("To", _dtTo), ("Type", _cmbImpactType),
                ("", ActionButton("btnShowImpact", "Show", ShowImpactAsync))));
            Controls.Add(tabs);
            ManagementScreenTheme.Apply(this);

            // Any selection change triggers a reload, but LoadCouponsAsync acts only when a
            // Customer is selected.
            _cmbCustomer.SelectedIndexChanged += async (_, _) => await LoadCouponsAsync();
            _dtDelivery.ValueChanged += async (_, _) => await LoadDeliveriesAsync();
            Load += async (_, _) =>
            {
                // Products must be in the combo before LoadTypesAsync runs, because it builds its
                // id-to-name map from these items.
                _cmbProduct.Items.AddRange((await AppServices.ProductRepository.GetAllAsync()).ToArray());
                _cmbCustomer.Items.AddRange((await AppServices.CustomerRepository.GetAllAsync()).ToArray());
                await LoadTypesAsync();
                await LoadDeliveriesAsync();
            };
        }

        /// <summary>
        /// DropDownList limits the choice to the listed items, and DisplayMember names the property
        /// shown for each item.
        /// </summary>
        private static ComboBox NewCombo(string name, string display) =>
            new() { Name = name, DropDownStyle = ComboBoxStyle.DropDownList, Width = 160, DisplayMember = display };

        private static DataGridView NewGrid(string name) => new()
        {
            Name = name, Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, RowHeadersVisible = false, MultiSelect = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
        };

        /// <summary>
        /// run is awaited inside the click handler, so each action runs on the UI thread.
        /// </summary>
        private static Button ActionButton(string name, string text, Func<Task> run)
        {
            var button = new Button { Name = name, Text = text, AutoSize = true, Height = 28 };
            ManagementScreenTheme.StylePrimaryButton(button);
            button.Click += async (_, _) => await run();
            return button;
        }

        /// <summary>
        /// An input with an empty label gets no Label control. The body is added before the top
        /// strip so the strip docks first.
        /// </summary>
        private static TabPage Page(string title, Control body, params (string Label, Control Input)[] inputs)
        {
            var page = new TabPage(title) { BackColor = UITheme.FormBackColor };
            var top = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(6) };
            foreach (var (label, input) in inputs)
            {
                if (label.Length > 0)
                    top.Controls.Add(new Label { Text = label, AutoSize = true, Margin = new Padding(6, 7, 2, 0) });
                top.Controls.Add(input);
            }
            page.Controls.Add(body);
            page.Controls.Add(top);
            return page;
        }

        /// <summary>
        /// Returns failed unchanged so checks can be chained with ||: the first failing check shows
        /// its warning and short-circuits the rest.
        /// </summary>
        private bool Refuse(bool failed, string message)
        {
            if (failed)
                MessageBox.Show(this, message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return failed;
        }

        private async Task LoadTypesAsync()
        {
            _types = await AppServices.MilkCouponTypeRepository.GetAllAsync();
            // A type whose product is not among the combo items shows an empty product name.
            var products = _cmbProduct.Items.Cast<Product>().ToDictionary(p => p.ProductId, p => p.ProductName);
            _gridTypes.DataSource = _types.Select(t => new
            {
                t.Code, t.Name, Product = products.TryGetValue(t.MilkProductId, out var n) ? n : "",
                PricePerPacket = t.MilkPricePerPacket, EveryDays = t.FrequencyDays, ForDays = t.DurationDays, Active = t.IsActive
            }).ToList();
            _cmbType.Items.Clear();
            // Only active types can be chosen when issuing a coupon, while the impact combo lists
            // every type.
            _cmbType.Items.AddRange(_types.Where(t => t.IsActive).ToArray());
            _cmbImpactType.Items.Clear();
            // The placeholder keeps its default CouponTypeId. Since that id is not above 0,
            // ShowImpactAsync passes no type filter for it.
            _cmbImpactType.Items.Add(new MilkCouponType { Name = "All types" });
            _cmbImpactType.Items.AddRange(_types.ToArray());
            // Makes "All types" the initial choice.
            _cmbImpactType.SelectedIndex = 0;
        }

        private async Task AddTypeAsync()
        {
            // Requires a non-blank code and name and a chosen product; otherwise it warns and
            // returns without inserting.
            if (Refuse(string.IsNullOrWhiteSpace(_txtCode.Text) || string.IsNullOrWhiteSpace(_txtName.Text), "Please enter a code and a name.")
                || Refuse(_cmbProduct.SelectedItem is null, "Please choose the milk product."))
                return;
            await AppServices.MilkCouponTypeRepository.InsertAsync(new MilkCouponType
            {
                Code = _txtCode.Text.Trim(), Name = _txtName.Text.Trim(), MilkProductId = ((Product)_cmbProduct.SelectedItem).ProductId,
                MilkPricePerPacket = _numPrice.Value, FrequencyDays = (int)_numFrequency.Value, DurationDays = (int)_numDuration.Value
            });
            // Only the code and name are cleared; the product, price and day fields keep their
            // values for the next entry.
            _txtCode.Clear();
            _txtName.Clear();
            await LoadTypesAsync();
        }

        private async Task LoadCouponsAsync()
        {
            // With no customer selected the coupons grid is left as it is.
            if (_cmbCustomer.SelectedItem is not Customer customer)
                return;
            var coupons = await AppServices.MilkCouponRepository.GetAllByCustomerIdAsync(customer.CustomerId);
            _gridCoupons.DataSource = coupons.Select(c => new
            {
                Coupon = c.CouponId, Type = _types.FirstOrDefault(t => t.CouponTypeId == c.CouponTypeId)?.Name,
                Start = c.StartDate.ToString("dd-MM-yyyy"), End = c.EndDate.ToString("dd-MM-yyyy"), Paid = c.CouponPaidAmount, c.Status
            }).ToList();
        }

        /// <summary>A coupon runs from its start date for the type's duration, both ends included.</summary>
        private async Task IssueAsync()
        {
            if (Refuse(_cmbCustomer.SelectedItem is null || _cmbType.SelectedItem is null, "Please choose the customer and the coupon type."))
                return;
            // The end date is start plus duration minus one day: a 30-day type starting on the 1st
            // ends on the 30th.
            var type = (MilkCouponType)_cmbType.SelectedItem;
            await AppServices.MilkCouponRepository.IssueAsync(new MilkCoupon
            {
                CouponTypeId = type.CouponTypeId, CustomerId = ((Customer)_cmbCustomer.SelectedItem).CustomerId,
                StartDate = _dtStart.Value.Date, EndDate = _dtStart.Value.Date.AddDays(type.DurationDays - 1), CouponPaidAmount = _numPaid.Value
            });
            await LoadCouponsAsync();
            // A newly issued coupon may already be due on the chosen delivery date, so the due
            // list is refreshed too.
            await LoadDeliveriesAsync();
        }

        private async Task LoadDeliveriesAsync()
        {
            var date = _dtDelivery.Value.Date;
            // The fetched list is kept so that RecordDeliveryAsync can index into it.
            _due = await AppServices.MilkCouponDeliveryRepository.GetDueDeliveriesAsync(date);
            _gridDue.DataSource = _due.Select(d => new
            {
                Coupon = d.CouponId, Customer = d.CustomerName, Type = _types.FirstOrDefault(t => t.CouponTypeId == d.CouponTypeId)?.Name,
                Price = d.MilkPricePerPacket
            }).ToList();
            // From and to are the same date, so only that day's recorded deliveries are listed.
            _gridDelivered.DataSource = (await AppServices.MilkCouponDeliveryRepository.SearchDeliveriesAsync(date, date, null, null, null))
                .Select(d => new { Coupon = d.CouponId, Customer = d.CustomerName, Type = d.CouponTypeName, Product = d.ProductName, Price = d.PriceCharged })
                .ToList();
        }

        /// <summary>Records a packet for the selected due coupon at its type's price.</summary>
        private async Task RecordDeliveryAsync()
        {
            if (Refuse(_gridDue.CurrentRow is null, "Please choose a due delivery."))
                return;
            // The grid row index maps straight into _due because the grid is bound to a projection
            // of _due in the same order.
            var due = _due[_gridDue.CurrentRow.Index];
            var date = _dtDelivery.Value.Date;
            // Checking first means recording the same coupon twice for one date inserts only one
            // delivery. The lists are reloaded either way.
            if (!await AppServices.MilkCouponDeliveryRepository.DeliveryExistsAsync(due.CouponId, date))
                await AppServices.MilkCouponDeliveryRepository.InsertDeliveryAsync(new MilkCouponDelivery
                {
                    CouponId = due.CouponId, DeliveryDate = date, MilkProductId = due.MilkProductId, PriceCharged = due.MilkPricePerPacket
                });
            await LoadDeliveriesAsync();
        }

        private async Task ShowImpactAsync()
        {
            // For the placeholder type, whose id is not above 0, null is passed and the report
            // covers all types.
            var type = (MilkCouponType)_cmbImpactType.SelectedItem;
            _gridImpact.DataSource = await AppServices.MilkCouponReportRepository.GetCouponImpactAsync(_dtFrom.Value.Date, _dtTo.Value.Date,
                type.CouponTypeId > 0 ? type.CouponTypeId : null);
        }
    }
}
