/*
 * Maintains product categories in a grid backed by _all, the list last read from the category
 * repository. Add, rename and delete each write through the repository and then rebuild the whole
 * grid with LoadGridAsync, passing an id to reselect. The reload then copies the current row's
 * name into the text box. Selected maps the current row's hidden CategoryId cell back to an entry
 * of _all, so the grid and _all must come from the same read. A SqliteException from an add or
 * rename is reported as a duplicate name.
 */
using BillingApp.Helpers;
using BillingApp.Models;
using BillingApp.Services;
using Microsoft.Data.Sqlite;

namespace BillingApp.Forms;

/// <summary>
/// Product categories: the list, with a name box to add a category or rename the selected one, and
/// delete.
/// </summary>
public class CategoryForm : Form
{
    private readonly DataGridView dgCategories = new() { Name = "dgCategories" };
    private readonly TextBox txtName = new() { Name = "txtName", Location = new Point(130, 22), Width = 260 };
    private readonly Button btnAdd = new() { Name = "btnAdd", Text = "Add", Location = new Point(400, 18), Size = new Size(90, 30) };
    private readonly Button btnRename = new() { Name = "btnRename", Text = "Rename", Location = new Point(498, 18), Size = new Size(90, 30) };
    private readonly Button btnDelete = new() { Name = "btnDelete", Text = "Delete", Location = new Point(596, 18), Size = new Size(90, 30) };
    /// <summary>
    /// Holds the snapshot from the last repository read, which Selected searches. It is replaced on
    /// every reload and is not edited in place.
    /// </summary>
    private List<Category> _all = new();

    public CategoryForm()
    {
        Text = "Categories";
        ClientSize = new Size(720, 440);
        StartPosition = FormStartPosition.CenterParent;
        var pnlTop = new Panel { Dock = DockStyle.Top, Height = 64 };
        pnlTop.Controls.Add(new Label { Text = "Category name:", AutoSize = true, Location = new Point(12, 25) });
        pnlTop.Controls.AddRange(new Control[] { txtName, btnAdd, btnRename, btnDelete });

        dgCategories.Dock = DockStyle.Fill;
        dgCategories.AllowUserToAddRows = false;
        dgCategories.ReadOnly = true;
        dgCategories.RowHeadersVisible = false;
        dgCategories.MultiSelect = false;
        dgCategories.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        dgCategories.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        dgCategories.Columns.Add(new DataGridViewTextBoxColumn { Name = "CategoryId", Visible = false });
        dgCategories.Columns.Add(new DataGridViewTextBoxColumn { Name = "CategoryName", HeaderText = "Category", FillWeight = 200 });
        dgCategories.Columns.Add(new DataGridViewTextBoxColumn { Name = "CreatedDate", HeaderText = "Created", FillWeight = 80 });
        Controls.Add(dgCategories);
        Controls.Add(pnlTop);

        UITheme.ApplyForm(this);
        UITheme.ApplySuccessButton(btnAdd);
        UITheme.ApplyPrimaryButton(btnRename);
        ManagementScreenTheme.StyleDangerButton(btnDelete);
        ManagementScreenTheme.Apply(this);

        Load += async (_, _) => await LoadGridAsync(null);
        // Picking a row puts its name in the box, ready to be renamed.
        dgCategories.SelectionChanged += (_, _) => ShowSelected();
        btnAdd.Click += async (_, _) => await AddAsync();
        btnRename.Click += async (_, _) => await RenameAsync();
        btnDelete.Click += async (_, _) => await DeleteAsync();
    }

    private async Task LoadGridAsync(int? selectId)
    {
        _all = await AppServices.CategoryRepository.GetAllAsync();
        dgCategories.Rows.Clear();
        foreach (var c in _all)
        {
            // Rows follow the order of _all. The returned index lets the loop make this row
            // current when its id is the one to reselect, such as a newly inserted id after Add.
            var i = dgCategories.Rows.Add(c.CategoryId, c.CategoryName, c.CreatedDate.ToString("dd-MM-yyyy"));
            // With selectId null this comparison never matches, so no row is picked here.
            if (c.CategoryId == selectId)
                dgCategories.CurrentCell = dgCategories.Rows[i].Cells["CategoryName"];
        }
        // Refreshes the name box from whichever row is current after the refill, for example the
        // category just added or renamed.
        ShowSelected();
    }

    private void ShowSelected()
    {
        var c = Selected();
        // With no selection the box keeps its text, so a typed name is not wiped.
        if (c != null) txtName.Text = c.CategoryName;
    }

    private Category? Selected()
    {
        // A missing current row, or an id cell that does not hold an int, yields null instead of
        // throwing.
        if (dgCategories.CurrentRow?.Cells["CategoryId"].Value is not int id) return null;
        return _all.FirstOrDefault(c => c.CategoryId == id);
    }

    /// <summary>
    /// Returns the trimmed name. When the box is blank it warns, focuses the box and returns null,
    /// and every caller treats null as a reason to stop.
    /// </summary>
    private string? EnteredName()
    {
        var name = txtName.Text.Trim();
        if (name.Length > 0) return name;
        MessageBox.Show(this, "Enter a category name.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        txtName.Focus();
        return null;
    }

    private async Task AddAsync()
    {
        var name = EnteredName();
        if (name == null) return;
        try
        {
            var id = await AppServices.CategoryRepository.InsertAsync(new Category { CategoryName = name, CreatedDate = DateTime.Now });
            await LoadGridAsync(id);
        }
        catch (SqliteException)
        {
            // CategoryName is unique, deleted categories included.
            MessageBox.Show(this, $"A category named \"{name}\" already exists.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private async Task RenameAsync()
    {
        var selected = Selected();
        // The name is only asked for when a row is selected, so no warning appears with nothing
        // selected. A non-null name therefore implies selected is non-null below.
        var name = selected == null ? null : EnteredName();
        if (name == null) return;
        // The category is read fresh from the repository instead of editing the entry in _all. If
        // it is no longer found, nothing happens.
        var category = await AppServices.CategoryRepository.GetByIdAsync(selected!.CategoryId);
        if (category == null) return;
        category.CategoryName = name;
        try
        {
            await AppServices.CategoryRepository.UpdateAsync(category);
            await LoadGridAsync(category.CategoryId);
        }
        catch (SqliteException)
        {
            MessageBox.Show(this, $"A category named \"{name}\" already exists.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private async Task DeleteAsync()
    {
        var selected = Selected();
        if (selected == null) return;
        if (MessageBox.Show(this, $"Delete category \"{selected.CategoryName}\"?", "Confirm", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;
        await AppServices.CategoryRepository.DeleteAsync(selected.CategoryId);
        // The box is cleared explicitly because ShowSelected leaves the text alone when nothing is
        // selected, so the deleted name would otherwise stay.
        txtName.Clear();
        await LoadGridAsync(null);
    }
}
