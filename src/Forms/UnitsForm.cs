/*
 * Lists units of measure from the measure-unit repository in a grid and lets the user add, edit or
 * deactivate them. The full list is cached in _all, and ApplyFilterAndBind rebuilds every grid row
 * from that cache. Each change is saved first, then _all is reloaded, then the grid is rebuilt.
 * Grid row 0 is always an "[Add new]" row. dgUnits_CellClick routes clicks by row index and by the
 * names of the edit and delete icon columns.
 */
using System.Linq;
using BillingApp.Helpers;
using BillingApp.Models;
using BillingApp.Services;

namespace BillingApp.Forms
{
    public class UnitsForm : Form
    {
        private const string ColEdit = "ColEdit";
        private const string ColDelete = "ColDelete";
        private Panel pnlTop;
        private Label lblHint;
        private Label lblSearch;
        private TextBox txtSearch;
        private DataGridView dgUnits;
        /// <summary>
        /// Cached copy of every unit from the repository; the search box filters this in memory
        /// rather than querying again.
        /// </summary>
        private List<MeasureUnit> _all = new();

        public UnitsForm()
        {
            InitializeComponent();
            UITheme.ApplyForm(this);
            SetupGridColumns();
            // Each keystroke rebuilds the grid from _all with the new filter.
            txtSearch.TextChanged += (_, _) => ApplyFilterAndBind();
            ManagementScreenTheme.Apply(this);
        }

        /// <summary>
        /// The order in which columns are added here must match the object arrays passed to
        /// Rows.Add in ApplyFilterAndBind, since those arrays fill cells by position.
        /// </summary>
        private void SetupGridColumns()
        {
            dgUnits.Columns.Clear();
            dgUnits.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            dgUnits.Columns.Add(new DataGridViewTextBoxColumn { Name = "UnitId", HeaderText = "Id", Visible = false });
            dgUnits.Columns.Add(new DataGridViewTextBoxColumn { Name = "Code", HeaderText = "Code", ReadOnly = true, FillWeight = 80 });
            dgUnits.Columns.Add(new DataGridViewTextBoxColumn { Name = "Name", HeaderText = "Description", ReadOnly = true, FillWeight = 150 });
            dgUnits.Columns.Add(new DataGridViewTextBoxColumn { Name = "SortOrder", HeaderText = "Order", ReadOnly = true, FillWeight = 50 });
            dgUnits.Columns.Add(new DataGridViewTextBoxColumn { Name = "IsActive", HeaderText = "Active", ReadOnly = true, FillWeight = 50 });
            dgUnits.Columns.Add(new DataGridViewImageColumn { Name = ColEdit, HeaderText = "", Width = 40, ReadOnly = true, ImageLayout = DataGridViewImageCellLayout.Zoom });
            dgUnits.Columns.Add(new DataGridViewImageColumn { Name = ColDelete, HeaderText = "", Width = 40, ReadOnly = true, ImageLayout = DataGridViewImageCellLayout.Zoom });
        }

        private async void UnitsForm_Load(object? sender, EventArgs e)
        {
            // Loads the units once the form opens, then builds the first grid view.
            _all = await AppServices.MeasureUnitRepository.GetAllOrderedAsync();
            ApplyFilterAndBind();
        }

        private void ApplyFilterAndBind()
        {
            // Rows are rebuilt from scratch each time, so no cell value survives a reload.
            dgUnits.Rows.Clear();
            var addIcon = GridIcons.GetAddIcon();
            var editIcon = GridIcons.GetEditIcon();
            var deleteIcon = GridIcons.GetDeleteIcon();
            var filter = txtSearch.Text?.Trim() ?? "";
            IEnumerable<MeasureUnit> list = _all;
            // An empty or whitespace-only search shows every unit.
            if (!string.IsNullOrEmpty(filter))
            {
                var f = filter.ToUpperInvariant();
                // Case-insensitive substring match on code or name, where a null name counts as
                // empty. For example, "gm" becomes "GM" and matches a unit with code "GMS".
                list = list.Where(u => u.Code.ToUpperInvariant().Contains(f) || (u.Name ?? "").ToUpperInvariant().Contains(f));
            }

            // The add row is always row 0, whatever the filter. Its id cell holds DBNull, so
            // GetIdFromGridRow returns 0 for it, and its delete cell gets no image.
            dgUnits.Rows.Add(new object[] { DBNull.Value, "[Add new]", "", "", "", addIcon, null! });
            foreach (var u in list)
            {
                dgUnits.Rows.Add(new object[] { u.UnitId, u.Code, u.Name, u.SortOrder, u.IsActive ? "Yes" : "No", editIcon, deleteIcon });
            }
        }

        private async void dgUnits_CellClick(object? sender, DataGridViewCellEventArgs e)
        {
            // Clicks on the column header row have index -1 and are ignored.
            if (e.RowIndex < 0) return;
            var colName = dgUnits.Columns[e.ColumnIndex].Name;
            if (colName == ColEdit)
            {
                // Row 0 is the add row, so the edit icon there opens an empty dialog instead.
                if (e.RowIndex == 0)
                {
                    // The suggested sort order is one past the cached count, e.g. 6 when five
                    // units exist.
                    using var dlg = new AddMeasureUnitForm("Add unit", "", "", _all.Count + 1, true);
                    if (dlg.ShowDialog(this) == DialogResult.OK)
                    {
                        var u = new MeasureUnit
                        {
                            Code = dlg.UnitCode,
                            Name = dlg.UnitName,
                            SortOrder = dlg.SortOrder,
                            IsActive = dlg.Active,
                            CreatedDate = DateTime.Now,
                            LastUpdated = DateTime.Now
                        };
                        await AppServices.MeasureUnitRepository.InsertAsync(u);
                        // Clearing the search makes the new unit visible. This also fires
                        // TextChanged, which rebuilds once from the old cache before the reload
                        // below rebuilds again.
                        txtSearch.Clear();
                        _all = await AppServices.MeasureUnitRepository.GetAllOrderedAsync();
                        ApplyFilterAndBind();
                    }
                }
                else
                {
                    var id = GetIdFromGridRow(dgUnits.Rows[e.RowIndex]);
                    if (id == 0) return;
                    // The edited object is the cached instance itself, so its fields change in
                    // _all before the save.
                    var u = _all.FirstOrDefault(x => x.UnitId == id);
                    if (u == null) return;
                    using var dlg = new AddMeasureUnitForm("Edit unit", u.Code, u.Name, u.SortOrder, u.IsActive);
                    if (dlg.ShowDialog(this) == DialogResult.OK)
                    {
                        u.Code = dlg.UnitCode;
                        u.Name = dlg.UnitName;
                        u.SortOrder = dlg.SortOrder;
                        u.IsActive = dlg.Active;
                        await AppServices.MeasureUnitRepository.UpdateAsync(u);
                        _all = await AppServices.MeasureUnitRepository.GetAllOrderedAsync();
                        ApplyFilterAndBind();
                    }
                }
            }
            else if (colName == ColDelete && e.RowIndex > 0)
            {
                var id = GetIdFromGridRow(dgUnits.Rows[e.RowIndex]);
                if (id == 0) return;
                if (MessageBox.Show("Deactivate this unit? (Existing products keep their stored unit code.)", "Confirm", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    return;
                // Units are only marked inactive, not removed, so they stay in the list with
                // Active shown as No.
                await AppServices.MeasureUnitRepository.SetActiveAsync(id, false);
                _all = await AppServices.MeasureUnitRepository.GetAllOrderedAsync();
                ApplyFilterAndBind();
            }
        }

        /// <summary>
        /// Returns the id as stored in the row, accepting int or long. Anything else, including the
        /// add row's DBNull, gives 0, which callers treat as no unit.
        /// </summary>
        private static int GetIdFromGridRow(DataGridViewRow row)
        {
            var v = row.Cells["UnitId"].Value;
            if (v is int i) return i;
            if (v is long l) return (int)l;
            return 0;
        }

        private void InitializeComponent()
        {
            pnlTop = new Panel();
            lblHint = new Label();
            lblSearch = new Label();
            txtSearch = new TextBox();
            dgUnits = new DataGridView();
            pnlTop.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)dgUnits).BeginInit();
            SuspendLayout();
            pnlTop.Dock = DockStyle.Top;
            pnlTop.Height = 76;
            pnlTop.Padding = new Padding(12, 10, 12, 10);
            pnlTop.BackColor = Color.FromArgb(250, 251, 252);
            lblHint.AutoSize = true;
            lblHint.Location = new Point(12, 8);
            lblHint.Font = new Font("Segoe UI", 9.5F);
            lblHint.ForeColor = Color.FromArgb(70, 70, 70);
            lblHint.Text = "Maintain units of measure (KG, GMS, PCS, …). Product master uses these as a dropdown; Product.Unit stores the code.";
            lblSearch.Text = "Search:";
            lblSearch.AutoSize = true;
            lblSearch.Location = new Point(12, 44);
            txtSearch.Location = new Point(120, 40);
            txtSearch.Size = new Size(280, 28);
            pnlTop.Controls.Add(lblHint);
            pnlTop.Controls.Add(lblSearch);
            pnlTop.Controls.Add(txtSearch);
            dgUnits.Dock = DockStyle.Fill;
            dgUnits.AllowUserToAddRows = false;
            dgUnits.ReadOnly = true;
            dgUnits.RowHeadersVisible = false;
            dgUnits.BackgroundColor = Color.White;
            dgUnits.ColumnHeadersHeight = 32;
            dgUnits.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            dgUnits.CellClick += dgUnits_CellClick;
            ClientSize = new Size(720, 420);
            Controls.Add(dgUnits);
            Controls.Add(pnlTop);
            Text = "Units of measure";
            StartPosition = FormStartPosition.CenterParent;
            Load += UnitsForm_Load;
            ((System.ComponentModel.ISupportInitialize)dgUnits).EndInit();
            ResumeLayout(false);
        }
    }
}
