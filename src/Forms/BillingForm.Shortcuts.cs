/*
 * Keyboard shortcuts for the billing form. KeyDown turns Ctrl, Alt and function-key combinations
 * into actions: focusing the search box, customer list, Qty column, discount or paid field,
 * clicking the new-bill or save-print button, or opening the bill report. KeyDown and KeyUp share
 * _bareCtrlHeld and _lastBareCtrlDownUtc to detect a Ctrl double-tap. KeyUp must clear the held
 * flag, or later Ctrl presses are ignored. The focus helpers read the BillingTabState from the
 * selected tab's Tag and do nothing when it is absent.
 */
using System.Data;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Windows.Forms;
using BillingApp.Models;
using BillingApp.Services;
using ClosedXML.Excel;
using Microsoft.Data.Sqlite;
using ZXing;
using ZXing.Common;
using ZXing.QrCode.Internal;

namespace BillingApp.Forms;

public partial class BillingForm : Form
{
    private void BillingForm_KeyDown(object? sender, KeyEventArgs e)
    {
        // A bare Ctrl press arms a double-tap. Two presses within 450 ms move focus to product
        // search; any other key clears the pending tap. The key's auto-repeat while Ctrl is held
        // down is not a new press.
        if (e.KeyCode == Keys.ControlKey || e.KeyCode == Keys.LControlKey || e.KeyCode == Keys.RControlKey)
        {
            // Auto-repeat KeyDown events while Ctrl stays held return here, so holding Ctrl alone
            // never counts as a second tap.
            if (_bareCtrlHeld) return;
            _bareCtrlHeld = true;
            var now = DateTime.UtcNow;
            // A second press inside the limit fires. A later one is stored as a new first tap, so
            // the window restarts from it.
            if (_lastBareCtrlDownUtc is { } prev && (now - prev).TotalMilliseconds <= DoubleCtrlFocusSearchMaxMs)
            {
                // Clearing the timestamp means a third quick press starts a fresh pair instead of
                // firing again.
                _lastBareCtrlDownUtc = null;
                e.Handled = true;
                e.SuppressKeyPress = true;
                // BeginInvoke defers the focus change until the current key event has finished
                // processing.
                BeginInvoke(new Action(FocusSearchBox));
            }
            else
            {
                _lastBareCtrlDownUtc = now;
            }

            return;
        }

        // Every non-Ctrl key reaches this line, including the F in Ctrl+F, so any combination
        // cancels a pending tap.
        _lastBareCtrlDownUtc = null;

        if (e.Control && e.KeyCode == Keys.F)
        {
            e.SuppressKeyPress = true;
            FocusSearchBox();
            return;
        }

        if (e.Control && e.KeyCode == Keys.N)
        {
            e.SuppressKeyPress = true;
            btnNewBill.PerformClick();
            return;
        }

        if (e.Control && e.KeyCode == Keys.S)
        {
            e.SuppressKeyPress = true;
            btnSavePrint.PerformClick();
            return;
        }

        // Open the bill report screen
        if (e.Alt && e.KeyCode == Keys.B)
        {
            e.SuppressKeyPress = true;
            OpenBillReportScreen();
            return;
        }

        if (e.Control && e.KeyCode == Keys.L)
        {
            e.SuppressKeyPress = true;
            cmbCustomer.Focus();
            cmbCustomer.DroppedDown = true;
            return;
        }

        if (e.KeyCode == Keys.F2)
        {
            e.SuppressKeyPress = true;
            FocusGridColumn("Qty");
            return;
        }

        if (e.KeyCode == Keys.F3)
        {
            e.SuppressKeyPress = true;
            numDiscountValue.Focus();
            // Selecting the whole text lets a typed value replace the old one.
            numDiscountValue.Select(0, numDiscountValue.Text.Length);
            return;
        }

        if (e.KeyCode == Keys.F4)
        {
            e.SuppressKeyPress = true;
            numPaidValue.Focus();
            numPaidValue.Select(0, numPaidValue.Text.Length);
        }
    }

    private void OpenBillReportScreen()
    {
        // Inside an MDI parent, an existing report child is reused rather than opening a duplicate
        // window.
        if (MdiParent is { } mdi)
        {
            var existing = mdi.MdiChildren.OfType<BillReportForm>().FirstOrDefault();
            if (existing != null)
            {
                existing.BringToFront();
                existing.Focus();
            }
            else
            {
                new BillReportForm(_currentUser)
                {
                    MdiParent = mdi,
                    WindowState = FormWindowState.Maximized
                }.Show();
            }
        }
        else
        {
            // The dialog is modal, so the using statement disposes it after ShowDialog returns.
            using var form = new BillReportForm(_currentUser);
            form.ShowDialog(this);
        }
    }

    /// <summary>Releasing Ctrl ends its press, so the next Ctrl down counts as a tap.</summary>
    private void BillingForm_KeyUp(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.ControlKey || e.KeyCode == Keys.LControlKey || e.KeyCode == Keys.RControlKey)
            _bareCtrlHeld = false;
    }

    private void FocusSearchBox()
    {
        if (tabsBilling.SelectedTab?.Tag is not BillingTabState state)
            return;

        state.SearchTextBox?.Focus();
        // Moving the caret to the end lets typing append to the existing search text.
        if (state.SearchTextBox != null)
            state.SearchTextBox.SelectionStart = state.SearchTextBox.Text.Length;
    }

    private void FocusGridColumn(string columnName)
    {
        if (tabsBilling.SelectedTab?.Tag is not BillingTabState state)
            return;

        var grid = state.Grid;
        if (grid == null)
            return;

        if (!grid.Columns.Contains(columnName))
            return;

        // With no current cell, editing starts on the first row. Otherwise the row is kept and
        // only the column changes.
        if (grid.CurrentCell == null && grid.Rows.Count > 0)
        {
            grid.CurrentCell = grid.Rows[0].Cells[columnName];
        }
        else if (grid.CurrentCell != null)
        {
            grid.CurrentCell = grid.Rows[grid.CurrentCell.RowIndex].Cells[columnName];
        }

        // selectAll makes typed input replace the cell's value.
        grid.BeginEdit(selectAll: true);
    }
}
