/*
 * Builds and fills a dashboard window of summary cards, a seven-day sales bar chart, a
 * top-products grid and a recent-invoices grid from the billing SQLite database. BuildUi creates
 * every control once, in the constructor. When the form is shown, ForceInitialLayout sizes the
 * controls, LoadDataAsync runs the queries into private fields, and RefreshUi copies those fields
 * into labels and grids; the same load-then-refresh pair runs again on each Refresh click.
 * BarChart_Paint reads the seven-day list directly whenever the chart panel repaints. A timer
 * started on Load rewrites the header clock every 30 seconds until the form closes.
 */
using System.Data;
using Microsoft.Data.Sqlite;
using BillingApp.Database;
using BillingApp.Models;

namespace BillingApp.Forms
{
    // ================================================================
    //  DASHBOARD
    // ================================================================
    public class DashboardForm : Form
    {
        private static readonly Color BgPage  = Color.FromArgb(240, 243, 248);
        private static readonly Color BgCard  = Color.White;
        private static readonly Color TxtDark = Color.FromArgb(33, 37, 41);
        private static readonly Color TxtMid  = Color.FromArgb(108, 117, 125);
        private static readonly Color AccBlue = Color.FromArgb(0, 112, 200);
        private static readonly Color AccGrn  = Color.FromArgb(34, 167, 115);
        private static readonly Color AccOrg  = Color.FromArgb(230, 126, 34);
        private static readonly Color AccPur  = Color.FromArgb(142, 68, 173);
        private static readonly Color AccTeal = Color.FromArgb(26, 188, 156);
        private static readonly Color AccRed  = Color.FromArgb(192, 57, 43);

        /// <summary>
        /// Filled by LoadDataAsync and only shown once RefreshUi copies them into the card labels,
        /// so they must be reloaded before each refresh.
        /// </summary>
        private decimal _todaySales, _monthSales, _pendingDues;
        private int _todayBills, _monthBills, _totalCustomers, _totalProducts;
        /// <summary>
        /// Always seven entries after a load, oldest day first and today last; BarChart_Paint
        /// relies on that order to bold the final bar's day label.
        /// </summary>
        private readonly List<(string Day, decimal Amt)> _last7Days = new();
        /// <summary>
        /// At most eight rows from the month's top-products query, ordered by quantity descending.
        /// </summary>
        private readonly List<(string Name, int Qty, decimal Rev)> _topProds = new();
        /// <summary>
        /// Cards in the order AddCard created them; ArrangeCards places them left to right by their
        /// index in this list.
        /// </summary>
        private readonly List<Panel> _cardPanels = new();
        private Label lblTodaySales, lblTodayBills, lblMonthSales, lblMonthBills,
                      lblCustomers, lblProducts, lblPendingDue, lblDateTime;
        private Panel pnlBarChart;
        private DataGridView dgTopProds, dgRecent;
        private Panel pnlCards, pnlMiddle, pnlRecent;
        private Panel pnlHdrRight;
        private System.Windows.Forms.Timer? _clock;
        private readonly User _currentUser;
        /// <summary>
        /// Card titles sit at Y = 8 with this height, so their bottom edge is at 42; the grids
        /// placed at Y = 48 leave a 6 px gap below that.
        /// </summary>
        private const int DashboardTitleHeight = 34;

        public DashboardForm(User currentUser)
        {
            _currentUser = currentUser;
            Text = "Dashboard";
            BackColor = BgPage;
            MinimumSize = new(860, 580);
            BuildUi();
            Load += (_, _) => StartClock();
            // Layout is forced before loading because the panels only have their final sizes once
            // the window is on screen; the awaited load then refreshes the labels.
            Shown += async (_, _) => { ForceInitialLayout(); await LoadDataAsync(); RefreshUi(); };
        }

        private void BuildUi()
        {
            // Four stacked rows: a fixed 60 px header, a fixed 130 px card strip, and the
            // remaining height split 54/46 between the chart row and the recent-transactions row.
            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, BackColor = BgPage,
                RowCount = 4, ColumnCount = 1, Padding = new(14, 10, 14, 10)
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 60));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 130));
            root.RowStyles.Add(new RowStyle(SizeType.Percent,  54));
            root.RowStyles.Add(new RowStyle(SizeType.Percent,  46));

            var hdr = new Panel { Dock = DockStyle.Fill, BackColor = BgPage };
            var lblTitle = new Label
            {
                Text = "Dashboard", Font = new("Segoe UI", 20f, FontStyle.Bold),
                ForeColor = TxtDark, AutoSize = false, Dock = DockStyle.Left,
                Width = 240, TextAlign = ContentAlignment.MiddleLeft
            };

            pnlHdrRight = new Panel { Dock = DockStyle.Fill, BackColor = BgPage };
            lblDateTime = new Label
            {
                Font = new("Segoe UI", 9f), ForeColor = TxtMid,
                AutoSize = false, Anchor = AnchorStyles.Top | AnchorStyles.Right,
                TextAlign = ContentAlignment.MiddleRight
            };
            var lblWelcome = new Label
            {
                Text      = $"Welcome back, {_currentUser.Username}  👋",
                Font      = new("Segoe UI", 9f), ForeColor = TxtMid,
                AutoSize  = false, Anchor = AnchorStyles.Bottom | AnchorStyles.Right,
                TextAlign = ContentAlignment.MiddleRight
            };
            var btnRefresh = new Button
            {
                Text = "⟳  Refresh", Font = new("Segoe UI", 8.5f), ForeColor = Color.White,
                BackColor = AccBlue, FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand,
                Anchor = AnchorStyles.Top | AnchorStyles.Right, Size = new(96, 28)
            };
            btnRefresh.FlatAppearance.BorderSize = 0;
            // Reloads everything on the same path as the first display, so a click re-runs every
            // query before the labels and grids change.
            btnRefresh.Click += async (_, _) => { await LoadDataAsync(); RefreshUi(); };

            // The right header panel is split by hand: both labels take the full width minus 106
            // px, and the 96 px button sits 100 px from the right edge, leaving a 4 px margin. For
            // a 500 px panel the labels are 394 px wide and the button starts at X = 400.
            pnlHdrRight.SizeChanged += (_, _) =>
            {
                int w = pnlHdrRight.Width;
                lblDateTime.SetBounds(0,                        2,  w - 106, 22);
                lblWelcome .SetBounds(0,                        28, w - 106, 20);
                btnRefresh .Location = new Point(w - 100,      14);
            };

            pnlHdrRight.Controls.Add(lblDateTime);
            pnlHdrRight.Controls.Add(lblWelcome);
            pnlHdrRight.Controls.Add(btnRefresh);

            hdr.Controls.Add(pnlHdrRight);   // added first = docked last = right edge
            hdr.Controls.Add(lblTitle);
            root.Controls.Add(hdr, 0, 0);

            pnlCards = new Panel { Dock = DockStyle.Fill, BackColor = BgPage };
            (lblTodaySales, _) = AddCard(pnlCards, 0, "💰", "Today's Revenue", AccBlue);
            (lblTodayBills, _) = AddCard(pnlCards, 1, "🧾", "Bills Today", AccGrn);
            (lblMonthSales, _) = AddCard(pnlCards, 2, "📈", "Month Revenue", AccPur);
            (lblMonthBills, _) = AddCard(pnlCards, 3, "📋", "Month Bills", AccTeal);
            (lblCustomers, _) = AddCard(pnlCards, 4, "👥", "Customers", AccOrg);
            (lblProducts, _) = AddCard(pnlCards, 5, "📦", "Products", AccBlue);
            // Card index 6 = Pending Dues
            (lblPendingDue, _) = AddCard(pnlCards, 6, "⏳", "Pending Dues (₹)", AccRed);
            // Re-spreads the seven cards whenever the strip changes size, because the cards have
            // no docking of their own.
            pnlCards.SizeChanged += (_, _) => ArrangeCards(pnlCards);
            root.Controls.Add(pnlCards, 0, 1);


            pnlMiddle = new Panel { Dock = DockStyle.Fill, BackColor = BgPage };
            // The chart has no child controls besides its title; its bars come entirely from
            // BarChart_Paint.
            pnlBarChart = MakeCard();
            pnlBarChart.Paint += BarChart_Paint;
            pnlBarChart.Controls.Add(CardTitle("Sales – Last 7 Days"));

            var pnlTopCard = MakeCard();
            pnlTopCard.Controls.Add(CardTitle("Top Products (This Month)"));
            // CardTitle has Anchor=Left|Top|Right so it always spans the card width.
            // The DataGridView sits below the title (Y = 48), anchored on all sides,
            // and is sized explicitly whenever the card changes size.
            const int topGridY = 48;   // title bottom (8+34+6) + small gap
            dgTopProds = BuildGrid();
            dgTopProds.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            dgTopProds.Location = new Point(0, topGridY);
            // Explicit column widths
            dgTopProds.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Product", Name = "N", FillWeight = 50 });
            dgTopProds.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Qty",     Name = "Q", FillWeight = 20 });
            dgTopProds.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Revenue", Name = "R", FillWeight = 30 });
            pnlTopCard.Controls.Add(dgTopProds);
            pnlTopCard.SizeChanged += (_, _) =>
                dgTopProds.Size = new Size(pnlTopCard.Width - 2, pnlTopCard.Height - topGridY - 4);

            pnlMiddle.Controls.Add(pnlBarChart);
            pnlMiddle.Controls.Add(pnlTopCard);
            // Gives the chart 58% of the row and the products card the rest less a 10 px gap. For
            // a 1000 px row that is 580 and 410 px, both 6 px shorter than the row. The chart is
            // invalidated because its drawing depends on its size.
            pnlMiddle.SizeChanged += (_, _) =>
            {
                int gap    = 10;
                int leftW  = (int)(pnlMiddle.Width * 0.58);
                int rightW = pnlMiddle.Width - leftW - gap;
                int h      = pnlMiddle.Height - 6;
                pnlBarChart.SetBounds(0,           0, leftW,  h);
                pnlTopCard .SetBounds(leftW + gap, 0, rightW, h);
                pnlBarChart.Invalidate();
            };
            root.Controls.Add(pnlMiddle, 0, 2);

            pnlRecent = MakeCard();
            pnlRecent.Dock = DockStyle.Fill;
            pnlRecent.Controls.Add(CardTitle("Recent Transactions"));
            // Same pattern as pnlTopCard: title spans card width via Left|Top|Right anchor;
            // DataGridView sits at Y=48, anchored on all sides, resized in SizeChanged
            const int recentGridY = 48;
            dgRecent = BuildGrid();
            dgRecent.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            dgRecent.Location = new Point(0, recentGridY);
            // Column order matches the argument order AddRecentRow passes to Rows.Add; FillWeight
            // values only set relative widths in Fill mode.
            dgRecent.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Invoice #", FillWeight = 15 });
            dgRecent.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Customer",   FillWeight = 22 });
            dgRecent.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Amount (₹)", FillWeight = 15 });
            dgRecent.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Paid (₹)",  FillWeight = 15 });
            dgRecent.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Status",     FillWeight = 13 });
            dgRecent.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Date",       FillWeight = 20 });
            pnlRecent.Controls.Add(dgRecent);
            pnlRecent.SizeChanged += (_, _) =>
                dgRecent.Size = new Size(pnlRecent.Width - 2, pnlRecent.Height - recentGridY - 4);
            root.Controls.Add(pnlRecent, 0, 3);

            Controls.Add(root);
        }

        // Called after the window is first shown so every panel has a real, final size.
        // Lays out the header row, stat cards, charts and grids with their actual bounds.
        private void ForceInitialLayout()
        {
            // 1. Header row — pin clock & subtitle to real size and coordinates
            if (pnlHdrRight.Width > 0)
            {
                // Repeats the header SizeChanged placement once. It finds the welcome label as the
                // only Label other than lblDateTime and the Refresh button as the only Button, so
                // adding another label or button to this panel would move it too.
                int w = pnlHdrRight.Width;
                lblDateTime.SetBounds(0, 2, w - 106, 22);
                foreach (Control c in pnlHdrRight.Controls)
                {
                    if (c is Label lbl && lbl != lblDateTime)
                        lbl.SetBounds(0, 28, w - 106, 20);
                    else if (c is Button)
                        c.Location = new Point(w - 100, 14);
                }
            }

            // 2. Stat cards — re-run card layout with the real container size
            if (pnlCards.Width > 0)
                ArrangeCards(pnlCards);

            // 3. Middle section (bar chart + top products)
            if (pnlMiddle.Width > 0)
            {
                // Same 58/42 split as the pnlMiddle SizeChanged handler. The guard skips placement
                // while the row is too small to give the chart a positive width and height.
                int gap    = 10;
                int leftW  = (int)(pnlMiddle.Width * 0.58);
                int rightW = pnlMiddle.Width - leftW - gap;
                int h      = pnlMiddle.Height - 6;
                if (leftW > 0 && h > 0)
                {
                    pnlBarChart.SetBounds(0, 0, leftW, h);
                    foreach (Control c in pnlMiddle.Controls)
                        if (c != pnlBarChart) c.SetBounds(leftW + gap, 0, rightW, h);
                    pnlBarChart.Invalidate();

                    // Size the top-products grid below its card title (Y=48)
                    const int topMiddleGridY = 48;
                    foreach (Control c in pnlMiddle.Controls)
                        if (c != pnlBarChart)
                            dgTopProds.Size = new Size(c.Width - 2, c.Height - topMiddleGridY - 4);
                }
            }

            // 4. Recent transactions grid below its card title (Y=48)
            if (pnlRecent.Height > 0)
            {
                const int recentGridY = 48;
                dgRecent.Size = new Size(pnlRecent.Width - 2, pnlRecent.Height - recentGridY - 4);
            }
        }

        private (Label lbl, Panel card) AddCard(Panel container, int idx, string icon, string title, Color accent)
        {
            // The outer border is drawn at alpha 30 of the accent colour, so it shows as a faint
            // tint of the strip colour on the 4 px top bar.
            var card = new Panel { BackColor = BgCard, Tag = idx };
            card.Paint += (_, e) =>
            {
                using var p = new Pen(Color.FromArgb(30, accent));
                e.Graphics.DrawRectangle(p, 0, 0, card.Width - 1, card.Height - 1);
            };
            var accTop = new Panel { Dock = DockStyle.Top, Height = 4, BackColor = accent };
            var lblIcon = new Label
            {
                Text = icon, AutoSize = false, Location = new Point(10, 14),
                Size = new Size(30, 32), Font = new Font("Segoe UI Emoji", 15f),
                ForeColor = accent, BackColor = BgCard, TextAlign = ContentAlignment.MiddleCenter
            };
            // ArrangeCards finds this label and the value label by their X of 46, so moving either
            // one off that X stops it from stretching with the card.
            var lblTitle = new Label
            {
                Text = title, AutoSize = false, Location = new Point(46, 14), // width set by ArrangeCards
                Size = new Size(160, 22), Font = new Font("Segoe UI", 8.5f),
                ForeColor = TxtMid, BackColor = BgCard,
                TextAlign = ContentAlignment.MiddleLeft
            };
            // Shows an em dash until RefreshUi writes the first loaded value into it.
            var lbl = new Label
            {
                Text = "—", AutoSize = false, Location = new Point(46, 40),
                Size = new Size(160, 38), Font = new Font("Segoe UI", 14f, FontStyle.Bold),
                ForeColor = TxtDark, BackColor = BgCard,
                TextAlign = ContentAlignment.MiddleLeft
            };
            card.Controls.Add(accTop); card.Controls.Add(lblIcon);
            card.Controls.Add(lblTitle); card.Controls.Add(lbl);
            container.Controls.Add(card);
            _cardPanels.Add(card);
            // Callers keep only the value label; the card itself is reached through _cardPanels.
            return (lbl, card);
        }

        // Arranges all cards evenly across the container width.
        // Column positions follow the order in which the cards were added.
        private void ArrangeCards(Panel container)
        {
            int total = _cardPanels.Count;
            if (total == 0) return;
            const int gap = 8;
            // Divides the width left after the gaps evenly, with a 110 px floor. For seven cards
            // in 1000 px: (1000 − 48) / 7 = 136 px, so card i starts at i × 144. At 700 px the
            // share would be 93, so 110 is used and the row runs 818 px, past the container's
            // right edge.
            int cardW = Math.Max(110, (container.Width - gap * (total - 1)) / total);
            int cardH = container.Height;
            for (int i = 0; i < total; i++)
            {
                _cardPanels[i].SetBounds(i * (cardW + gap), 0, cardW, cardH);
                // inner labels: stretch title/value labels to the card width
                foreach (Control c in _cardPanels[i].Controls)
                    if (c is Label lbl)
                    {
                        // Gives the title and value labels the card width minus their 46 px left
                        // offset and a 6 px right margin; 136 px cards get 84 px labels.
                        if (lbl.Location.X == 46) lbl.Width = cardW - 52;
                    }
            }
        }

        private static Panel MakeCard()
        {
            var p = new Panel { BackColor = BgCard };
            // Draws a 1 px grey outline just inside the panel edge; the minus one keeps the right
            // and bottom lines within the client area.
            p.Paint += (_, e) =>
            {
                using var pen = new Pen(Color.FromArgb(220, 220, 228));
                e.Graphics.DrawRectangle(pen, 0, 0, p.Width - 1, p.Height - 1);
            };
            return p;
        }

        /// <summary>
        /// The 2000 px width is larger than any card. The Right anchor then keeps that excess
        /// constant as the card resizes, so the card edge, not the label, limits how much title
        /// text shows.
        /// </summary>
        private static Label CardTitle(string text) => new()
        {
            Text = text, AutoSize = false,
            Location = new Point(12, 8), Size = new Size(2000, DashboardTitleHeight),
            Font = new Font("Segoe UI", 10.5f, FontStyle.Bold),
            ForeColor = TxtDark, BackColor = BgCard,
            TextAlign = ContentAlignment.TopLeft, UseMnemonic = false,
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
        };

        /// <summary>
        /// Read-only, full-row-select grids with fixed 26 px rows and 28 px headers. Fill mode
        /// sizes each column by its FillWeight share of the grid width.
        /// </summary>
        private static DataGridView BuildGrid() => new()
        {
            ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
            AllowUserToResizeRows = false, RowHeadersVisible = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None,
            ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
            ColumnHeadersHeight = 28, RowTemplate = { Height = 26 },
            BackgroundColor = BgCard, BorderStyle = BorderStyle.None,
            GridColor = Color.FromArgb(235, 237, 242),
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            DefaultCellStyle = { Font = new Font("Segoe UI", 8.5f), BackColor = BgCard,
                ForeColor = Color.FromArgb(33, 37, 41),
                SelectionBackColor = Color.FromArgb(210, 228, 248),
                SelectionForeColor = Color.FromArgb(33, 37, 41) },
            ColumnHeadersDefaultCellStyle = { BackColor = Color.FromArgb(248, 249, 252),
                ForeColor = Color.FromArgb(108, 117, 125), Font = new Font("Segoe UI", 8f, FontStyle.Bold) },
            EnableHeadersVisualStyles = false
        };

        // ── data ─────────────────────────────────────────────────────
        private async Task LoadDataAsync()
        {
            // One connection serves every query in the load, including FillRecentAsync, and is
            // disposed when the method returns.
            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();

            var today      = DateTime.Now;
            // Dates go in as yyyy-MM-dd strings, the same form SQLite's date() returns, so the
            // text comparisons in the queries order by day.
            var todayStr   = today.ToString("yyyy-MM-dd");
            var monthStart = new DateTime(today.Year, today.Month, 1).ToString("yyyy-MM-dd");
            // The month range is the first day of this month up to, but not including, the first
            // day of the next; AddMonths rolls December over into January of the next year.
            var monthEndExcl = new DateTime(today.Year, today.Month, 1).AddMonths(1).ToString("yyyy-MM-dd");

            async Task<T> Scalar<T>(string sql) where T : notnull
            {
                using var cmd = conn.CreateCommand();
                cmd.CommandText = sql;
                var r = await cmd.ExecuteScalarAsync();
                // A missing or NULL result gives default(T), which is zero for int and decimal.
                // Other results go through Convert.ChangeType, which turns SQLite's 64-bit integer
                // results into the requested int or decimal.
                return r == null || r is DBNull ? default! : (T)Convert.ChangeType(r, typeof(T));
            }

            // Binds each name/value pair as a parameter and returns the raw scalar result, leaving
            // conversion to the caller.
            async Task<object?> QueryScalar(string sql, params (string Name, string Value)[] args)
            {
                using var cmd = conn.CreateCommand();
                cmd.CommandText = sql;
                foreach (var (name, value) in args) cmd.Parameters.AddWithValue(name, value);
                return await cmd.ExecuteScalarAsync();
            }

            // Exclude edited invoices from all revenue/count calculations
            const string activeInvoice = "AND Status<>'Edited'";

            // COALESCE turns an empty SUM into 0, and COUNT(*) always returns a row, so the null
            // fallbacks only matter if the query returns nothing.
            _todaySales     = Convert.ToDecimal(await QueryScalar($"SELECT COALESCE(SUM(FinalAmount),0) FROM Invoices WHERE date(CreatedDate)=@Today {activeInvoice}", ("@Today", todayStr)) ?? 0m);
            _todayBills     = Convert.ToInt32(await QueryScalar($"SELECT COUNT(*) FROM Invoices WHERE date(CreatedDate)=@Today {activeInvoice}", ("@Today", todayStr)) ?? 0);
            _monthSales     = Convert.ToDecimal(await QueryScalar($"SELECT COALESCE(SUM(FinalAmount),0) FROM Invoices WHERE date(CreatedDate)>=@Ms AND date(CreatedDate)<@Me {activeInvoice}",  ("@Ms", monthStart), ("@Me", monthEndExcl)) ?? 0m);
            _monthBills     = Convert.ToInt32(await QueryScalar($"SELECT COUNT(*) FROM Invoices WHERE date(CreatedDate)>=@Ms AND date(CreatedDate)<@Me {activeInvoice}",                      ("@Ms", monthStart), ("@Me", monthEndExcl)) ?? 0);
            // Counts only active customers, while the product count covers every row in Products.
            _totalCustomers = await Scalar<int>("SELECT COUNT(*) FROM Customers WHERE IsActive=1");
            _totalProducts  = await Scalar<int>("SELECT COUNT(*) FROM Products");
            // Adds only positive balances of active customers, so credit balances below zero do
            // not reduce the total.
            _pendingDues    = await Scalar<decimal>("SELECT COALESCE(SUM(AmountDue),0) FROM Customers WHERE IsActive=1 AND AmountDue>0");

            _last7Days.Clear();
            var s7  = DateTime.Today.AddDays(-6).ToString("yyyy-MM-dd");
            // Six days back through tomorrow, exclusive, covers today plus the previous six days.
            var e7  = DateTime.Today.AddDays(1).ToString("yyyy-MM-dd"); // exclusive upper bound
            using var cmd7 = conn.CreateCommand();
            cmd7.CommandText = $"""
                SELECT date(CreatedDate), COALESCE(SUM(FinalAmount),0)
                FROM Invoices
                WHERE date(CreatedDate) >= @S AND date(CreatedDate) < @E {activeInvoice}
                GROUP BY date(CreatedDate) ORDER BY 1
                """;
            cmd7.Parameters.AddWithValue("@S", s7);
            cmd7.Parameters.AddWithValue("@E", e7);
            var dict = new Dictionary<string, decimal>();
            using var r7 = await cmd7.ExecuteReaderAsync();
            while (await r7.ReadAsync()) dict[r7.GetString(0)] = (decimal)r7.GetDouble(1);
            // Counts down from six so entries go oldest to newest. TryGetValue leaves amt at zero
            // for a missing day, and each entry is labelled with the culture's abbreviated weekday
            // name.
            for (int i = 6; i >= 0; i--)
            {
                var d = DateTime.Today.AddDays(-i);
                dict.TryGetValue(d.ToString("yyyy-MM-dd"), out var amt);
                _last7Days.Add((d.ToString("ddd"), amt));
            }

            _topProds.Clear();
            using var cmdTop = conn.CreateCommand();
            // Sums quantity and revenue per product for the current month. Rows are ordered by
            // quantity, column 2, and capped at eight. Quantity is cast to INT so GetInt32 can
            // read it.
            cmdTop.CommandText = $"""
                SELECT p.ProductName, CAST(SUM(ii.Quantity) AS INT), COALESCE(SUM(ii.TotalAmount),0)
                FROM InvoiceItems ii
                JOIN Products p ON p.ProductId=ii.ProductId
                JOIN Invoices  i ON i.InvoiceId=ii.InvoiceId
                WHERE date(i.CreatedDate)>=@Ms AND date(i.CreatedDate)<@Me AND i.Status<>'Edited'
                GROUP BY ii.ProductId ORDER BY 2 DESC LIMIT 8
                """;
            cmdTop.Parameters.AddWithValue("@Ms", monthStart);
            cmdTop.Parameters.AddWithValue("@Me", monthEndExcl);
            using var rt = await cmdTop.ExecuteReaderAsync();
            while (await rt.ReadAsync())
                _topProds.Add((rt.GetString(0), rt.GetInt32(1), (decimal)rt.GetDouble(2)));

            // Uses the connection still open in this method, so it must run before that connection
            // is disposed.
            await FillRecentAsync(conn);
        }

        private async Task FillRecentAsync(SqliteConnection conn)
        {
            using var cmd = conn.CreateCommand();
            // The ten newest non-edited invoices by InvoiceId. The LEFT JOIN keeps invoices with
            // no customer, which show as Walk-in, and the date comes back as text in
            // day-month-year hour:minute form.
            cmd.CommandText = """
                SELECT i.InvoiceNumber, COALESCE(c.Name,'Walk-in'),
                       i.FinalAmount, i.ActualPaid, i.Status,
                       strftime('%d-%m-%Y %H:%M',i.CreatedDate)
                FROM Invoices i
                LEFT JOIN Customers c ON c.CustomerId=i.CustomerId
                WHERE i.Status<>'Edited'
                ORDER BY i.InvoiceId DESC LIMIT 10
                """;
            // When the grid belongs to another thread, the clear and fill are marshalled onto that
            // thread with a synchronous reader. Otherwise the grid is filled here with the
            // asynchronous reader.
            if (dgRecent.InvokeRequired) dgRecent.Invoke(() =>
            {
                dgRecent.Rows.Clear();
                using var r = cmd.ExecuteReader();
                while (r.Read()) AddRecentRow(r.GetString(0),r.GetString(1),r.GetDouble(2),r.GetDouble(3),r.GetString(4),r.GetString(5));
            });
            else
            {
                dgRecent.Rows.Clear();
                using var r = await cmd.ExecuteReaderAsync();
                while (await r.ReadAsync()) AddRecentRow(r.GetString(0),r.GetString(1),r.GetDouble(2),r.GetDouble(3),r.GetString(4),r.GetString(5));
            }
        }

        private void AddRecentRow(string inv, string cust, double amt, double paid, string status, string date)
        {
            var ri = dgRecent.Rows.Add(inv, cust, $"₹ {amt:N2}", $"₹ {paid:N2}", status, date);
            // Rows with status Credit are coloured red and all others dark. Because the colour is
            // set per row, a reused grid never keeps a stale colour.
            dgRecent.Rows[ri].DefaultCellStyle.ForeColor = status == "Credit" ? AccRed : TxtDark;
        }

        private void RefreshUi()
        {
            // Re-enters itself on the form's thread when called from elsewhere, since the labels
            // and grid may only be changed there.
            if (InvokeRequired) { Invoke(RefreshUi); return; }
            lblTodaySales.Text = $"₹ {_todaySales:N2}";   lblTodayBills.Text = _todayBills.ToString("N0");
            lblMonthSales.Text = $"₹ {_monthSales:N2}";   lblMonthBills.Text = _monthBills.ToString("N0");
            lblCustomers.Text  = _totalCustomers.ToString("N0");    lblProducts.Text   = _totalProducts.ToString("N0");
            lblPendingDue.Text = $"₹ {_pendingDues:N2}";
            // Clears first, so repeated refreshes replace the top-products rows instead of
            // appending to them.
            dgTopProds.Rows.Clear();
            foreach (var (Name, Qty, Rev) in _topProds)
                dgTopProds.Rows.Add(Name, Qty.ToString("N0"), $"₹ {Rev:N2}");
            // Forces a repaint so BarChart_Paint draws from the newly loaded seven-day list.
            pnlBarChart?.Invalidate();
        }

        private void BarChart_Paint(object? sender, PaintEventArgs e)
        {
            if (_last7Days.Count == 0) return;
            var p = (Panel)sender!;
            var g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

            float labelMinY = 52f;           // highest position a value label may take
            float chartPadLeft = 58f;
            // The plot width leaves 58 px on the left for axis labels and 12 px on the right, and
            // the height leaves 56 + 42 px. A 500 × 300 panel gives cw = 430 and ch = 202.
            int cw = p.Width  - 58 - 12;
            int ch = p.Height - 56 - 42;
            if (cw <= 0 || ch <= 0) return;

            float chartTop = 92f;            // top grid line, below title and label room
            // Continuing the 500 × 300 example, chartH = 202 − 36 = 166, so the zero line base0
            // falls at 92 + 166 = 258.
            float chartH   = ch - 36f;       // plot height
            if (chartH < 12f) return;

            var maxVal = _last7Days.Max(d => d.Amt);
            // An all-zero week would otherwise divide by zero when bar heights are scaled. Using 1
            // keeps every bar at the 2 px stub and every axis label at ₹0.
            if (maxVal <= 0) maxVal = 1;

            using var gridPen = new Pen(Color.FromArgb(235, 237, 242));
            using var axFont  = new Font("Segoe UI", 7.5f);
            using var axBrush = new SolidBrush(TxtMid);
            var sfR = new StringFormat { Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Center };

            float base0 = chartTop + chartH; // zero line (bars grow above this)

            // Five grid lines run from the zero line up to chartTop, each labelled with a quarter
            // step of the maximum. A maximum of 12000 gives ₹0, ₹3K, ₹6K, ₹9K and ₹12K.
            for (int i = 0; i <= 4; i++)
            {
                float y = chartTop + chartH - i / 4f * chartH;
                g.DrawLine(gridPen, 58, y, 58 + cw, y);
                var v = maxVal / 4 * i;
                // Values of 1000 or more are shown in thousands with at most one decimal, so 1500
                // becomes ₹1.5K and 999 stays ₹999.
                string lbl = v >= 1000 ? $"₹{v/1000:0.#}K" : $"₹{v:0}";
                g.DrawString(lbl, axFont, axBrush, new RectangleF(2, y - 10, 54, 20), sfR);
            }

            // Each day gets an equal slot, and its bar fills 55% of the slot but is never under 10
            // px. For cw = 430 a slot is about 61.4 px and a bar about 33.8 px.
            float slot     = (float)cw / _last7Days.Count;
            float barW     = Math.Max(10, slot * 0.55f);
            var fmt = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
            using var valFont  = new Font("Segoe UI", 7.5f, FontStyle.Bold);
            using var valBrush = new SolidBrush(Color.FromArgb(0, 85, 160));

            for (int i = 0; i < _last7Days.Count; i++)
            {
                var (day, amt) = _last7Days[i];
                // Bars are scaled against the week's maximum, so the largest day reaches chartTop.
                // Days with zero or negative totals get a 2 px stub on the zero line.
                float bh  = amt <= 0 ? 2f : (float)(amt / maxVal) * chartH;
                float x   = chartPadLeft + i * slot + (slot - barW) / 2f;
                float y   = base0 - bh;

                // The gradient rectangle is 1 px taller than the bar, which keeps its height above
                // zero for the 2 px stubs.
                using var brush = new System.Drawing.Drawing2D.LinearGradientBrush(
                    new RectangleF(x, y, barW, bh + 1),
                    Color.FromArgb(70, 150, 230), Color.FromArgb(0, 90, 180),
                    System.Drawing.Drawing2D.LinearGradientMode.Vertical);
                g.FillRectangle(brush, x, y, barW, bh);
                using var hl = new SolidBrush(Color.FromArgb(80, 255, 255, 255));
                g.FillRectangle(hl, x, y, barW, 3);

                // Value label above the bar; inside a tall bar when there is no room above
                if (amt > 0)
                {
                    string vlbl = amt >= 1000 ? $"₹{amt/1000:0.#}K" : $"₹{amt:0}";
                    float lblH   = 22f;
                    float idealY = y - lblH - 3f;
                    // The label goes above the bar if it clears labelMinY and ends at least 1 px
                    // over the bar. The tallest bar tops out at chartTop = 92, so its label starts
                    // at 92 − 25 = 67.
                    if (idealY >= labelMinY && (idealY + lblH) <= (y - 1f))
                    {
                        g.DrawString(vlbl, valFont, valBrush,
                            new RectangleF(x - 14, idealY, barW + 28, lblH), fmt);
                    }
                    else if (bh >= 30f)
                    {
                        using var inBrush = new SolidBrush(Color.FromArgb(248, 252, 255));
                        // Pushes the inside label down by a quarter of the spare height, kept
                        // between 2 and 6 px from the bar's top.
                        float insideY = y + Math.Min(6f, Math.Max(2f, (bh - lblH) * 0.25f));
                        g.DrawString(vlbl, valFont, inBrush,
                            new RectangleF(x - 14, insideY, barW + 28, lblH), fmt);
                    }
                    else
                    {
                        // Clamps the label so it never rises above labelMinY, the top of the room
                        // left below the chart title.
                        float labelY = Math.Max(labelMinY, Math.Min(idealY, y - lblH - 3f));
                        g.DrawString(vlbl, valFont, valBrush,
                            new RectangleF(x - 14, labelY, barW + 28, lblH), fmt);
                    }
                }

                // Day label below bar
                float labelY2 = base0 + 2f;
                // The last entry is today, because LoadDataAsync adds days oldest first; only that
                // day label is bold and blue.
                bool isToday = i == _last7Days.Count - 1;
                using var dayFont  = isToday ? new Font("Segoe UI", 8f, FontStyle.Bold) : new Font("Segoe UI", 8f);
                using var dayBrush = new SolidBrush(isToday ? AccBlue : TxtMid);
                g.DrawString(day, dayFont, dayBrush, new RectangleF(x - 14, labelY2, barW + 28, 26), fmt);
            }
            sfR.Dispose();
            fmt.Dispose();
        }

        private void StartClock()
        {
            // Writes the time once straight away, so the header is filled before the first
            // 30-second tick.
            UpdateClock();
            // The clock shows only hours and minutes, so with a 30 s interval the display lags a
            // minute change by at most 30 s.
            _clock = new System.Windows.Forms.Timer { Interval = 30_000 };
            _clock.Tick += (_, _) => UpdateClock();
            _clock.Start();
        }
        private void UpdateClock()
        {
            // A tick that arrives after the label is disposed is ignored instead of touching a
            // dead control.
            if (lblDateTime == null || lblDateTime.IsDisposed) return;
            if (lblDateTime.InvokeRequired) { lblDateTime.Invoke(UpdateClock); return; }
            lblDateTime.Text = DateTime.Now.ToString("dddd, dd MMM yyyy   HH:mm");
        }

        // Dispose timer on form close — prevents dangling component
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Stopping before disposing ensures no further Tick runs UpdateClock once the form is
            // closed.
            _clock?.Stop();
            _clock?.Dispose();
            base.OnFormClosed(e);
        }
    }
}
