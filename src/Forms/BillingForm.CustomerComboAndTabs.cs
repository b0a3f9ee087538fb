/*
 * Turns the billing screen's customer combo into a typed search box with the placeholder text
 * "Select". When the user commits a customer, it is stored on the active bill tab, its due balance
 * is reloaded from the repository, a repayment dialog may appear, and then reward points and the
 * tab caption are refreshed. Four boolean fields (_customerComboUpdating,
 * _customerComboSuppressTextUpdate, _customerComboCommittingSelection,
 * _customerDropDownRefreshing) act as re-entrancy guards: code that writes Text, SelectedIndex or
 * Items sets one and clears it in a finally, so the combo's own handlers return early. The same
 * partial class also owner-draws the bill tabs, selects a tab on mouse down, closes tabs after an
 * unsaved-work check, and applies a payment mode's fee to the current tab.
 */
using BillingApp.Helpers;
using BillingApp.Models;
using BillingApp.Services;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Drawing;
using System.Windows.Forms;

namespace BillingApp.Forms;

public partial class BillingForm
{
    /// <summary>
    /// Every handler here is a lambda attached with +=, so this must run once per form; a second
    /// call would attach each handler again, and lambdas cannot be detached.
    /// </summary>
    private void ConfigureCustomerCombo()
    {
        cmbCustomer.DropDownStyle = ComboBoxStyle.DropDown;
        // Do not use built-in AutoComplete: it rewrites the text while pressing Up/Down, which prevents
        // keyboard navigation from updating the editor. We do our own typed filtering in TextUpdate.
        cmbCustomer.AutoCompleteMode = AutoCompleteMode.None;
        cmbCustomer.AutoCompleteSource = AutoCompleteSource.None;
        // The dropdown is never narrower than 320 pixels: a 250-wide combo gets a 320-wide list,
        // and a 400-wide combo keeps 400.
        cmbCustomer.DropDownWidth = Math.Max(cmbCustomer.Width, 320);
        cmbCustomer.AccessibleDescription = "Type a name or block to search, then pick from the list.";
        // Supplies the shown text for each list item: the placeholder entry reads "Select",
        // customers use the configurable display text, and any other item keeps its default text.
        cmbCustomer.Format += (_, e) =>
        {
            if (e.ListItem is NoCustomerItem)
            {
                e.Value = "Select";
                return;
            }
            if (e.ListItem is Customer c)
                e.Value = GetBillingCustomerDisplayText(c);
        };
        // Focus clears the placeholder so typing starts from an empty editor, and leaving puts
        // "Select" back only when nothing was typed and no customer is chosen.
        cmbCustomer.Enter += (_, _) => ClearCustomerComboPlaceholderOnFocus();
        cmbCustomer.Leave += (_, _) => RestoreCustomerComboPlaceholderIfEmpty();
        // If a programmatic or selection change leaves text highlighted, the caret is collapsed to
        // the end of the remembered editor text. The suppress flag is held while doing so, so the
        // nested TextChanged returns at the guard.
        cmbCustomer.TextChanged += (_, _) =>
        {
            if (_customerComboUpdating || _customerComboSuppressTextUpdate || _customerComboCommittingSelection) return;
            // When selecting from the dropdown list, WinForms may restore the previously-typed query on Enter/selection.
            // Keep the selected customer's formatted text instead.
            if (cmbCustomer.SelectionLength > 0)
            {
                _customerComboSuppressTextUpdate = true;
                try
                {
                    cmbCustomer.SelectionStart = _customerComboEditorText.Length;
                    cmbCustomer.SelectionLength = 0;
                }
                finally { _customerComboSuppressTextUpdate = false; }
            }
        };
        // Reacts only to Up/Down navigation inside the open list. PreserveCustomerComboEditorText
        // is queued with BeginInvoke, so it runs after this event has finished instead of changing
        // the combo in the middle of its own selection change.
        cmbCustomer.SelectedIndexChanged += (_, _) =>
        {
            if (_customerComboUpdating || _customerComboSuppressTextUpdate || _customerComboCommittingSelection) return;
            // Only handle navigation while the list is open (Up/Down).
            if (!cmbCustomer.DroppedDown) return;
            if (cmbCustomer.SelectedItem is not Customer) return;
            // Avoid recursive updates while managing combo.
            BeginInvoke(new Action(PreserveCustomerComboEditorText));
        };
        // _customerDropDownRefreshing stops a second open from starting another refresh while the
        // first is still awaiting the repository.
        cmbCustomer.DropDown += async (_, _) =>
        {
            if (_customerComboUpdating || _customerComboSuppressTextUpdate || _customerDropDownRefreshing) return;
            _customerDropDownRefreshing = true;
            try
            {
                // Null text becomes "" so the checks below never need a null test; the trimmed
                // value is only used to choose a case, and the untrimmed text is passed to the
                // filter.
                var t = cmbCustomer.Text?.Trim() ?? "";
                // There are three cases. A selected customer reloads the full list and highlights
                // that customer again. Typed text other than the placeholder is filtered. Blank
                // text or the placeholder reloads the full list showing "Select".
                if (cmbCustomer.SelectedItem is Customer customer)
                {
                    // Open full alphabetical list, keep selection highlighted.
                    await RefreshCustomerComboAsync(preferPhone: null, selectCustomerId: customer.CustomerId);
                }
                else if (t.Length > 0 && !string.Equals(t, "Select", StringComparison.OrdinalIgnoreCase))
                {
                    // Respect typed filter when opening the dropdown.
                    await FilterCustomerComboByTypedTextAsync(cmbCustomer.Text ?? "");
                }
                else if (t.Length == 0 || string.Equals(t, "Select", StringComparison.OrdinalIgnoreCase))
                {
                    await RefreshCustomerComboAsync();
                }
            }
            finally { _customerDropDownRefreshing = false; }
        };
        // Each user edit reruns the typed filter, unless a programmatic write is in progress or a
        // selection is being committed.
        cmbCustomer.TextUpdate += async (_, _) =>
        {
            if (_customerComboUpdating || _customerComboSuppressTextUpdate || _customerComboCommittingSelection) return;
            await FilterCustomerComboByTypedTextAsync(cmbCustomer.Text ?? "");
        };

        cmbCustomer.KeyDown += async (_, e) =>
        {
            // Up and Down go through the special handling below; Enter commits; every other key
            // falls through to the combo's default behaviour.
            if (e.KeyCode is Keys.Up or Keys.Down)
            {
                // Down on a closed list opens it without moving the selection. The current text is
                // captured first. If the list is empty but text was typed, the filter fills it.
                // The list opens only when it has items, so "xyz" with no matches leaves it
                // closed. e.Handled stops the default Down from selecting the next item.
                if (e.KeyCode == Keys.Down && !cmbCustomer.DroppedDown)
                {
                    _customerComboEditorText = cmbCustomer.Text ?? "";
                    if (cmbCustomer.Items.Count == 0 && _customerComboEditorText.Trim().Length > 0)
                        await FilterCustomerComboByTypedTextAsync(_customerComboEditorText);
                    if (cmbCustomer.Items.Count > 0)
                    {
                        cmbCustomer.DroppedDown = true;
                        BeginInvoke(new Action(PreserveCustomerComboEditorText));
                    }
                    e.Handled = true;
                    return;
                }
                // With the list already open, the default navigation moves the selection, and the
                // typed text is restored after that move completes.
                if (cmbCustomer.DroppedDown)
                    BeginInvoke(new Action(PreserveCustomerComboEditorText));
                return;
            }

            if (e.KeyCode != Keys.Enter)
                return;

            // SuppressKeyPress stops the Enter keystroke from reaching the combo after it has been
            // handled here.
            e.SuppressKeyPress = true;
            try
            {
                // Keep an explicit keyboard/mouse selection before checking items/placeholder fallbacks.
                if (cmbCustomer.SelectedItem is Customer selected)
                {
                    // Held across the awaits below so that the Text writes, the dues dialog and
                    // the rewards load don't send events back into the filter handlers. It is
                    // cleared in the finally.
                    _customerComboCommittingSelection = true;
                    // GetSelectedState gives the active tab's state. When it is null, only the
                    // combo text is updated and no dues check runs.
                    var tab = GetSelectedState();
                    if (tab != null)
                    {
                        tab.SelectedCustomerId = selected.CustomerId;
                        tab.SelectedCustomer = selected;
                        // The dues are refreshed and the repayment dialog may appear before the
                        // editor text is rewritten below.
                        await SyncCustomerPriorBalanceUiAsync(tab, allowPriorBalancePopup: true);
                    }

                    _customerComboSuppressTextUpdate = true;
                    try
                    {
                        // The remembered editor text is updated as well as Text, so later Up/Down
                        // restores show the committed customer and not the old query.
                        _customerComboEditorText = GetBillingCustomerDisplayText(selected);
                        cmbCustomer.Text = _customerComboEditorText;
                        cmbCustomer.SelectionStart = _customerComboEditorText.Length;
                        cmbCustomer.SelectionLength = 0;
                    }
                    finally { _customerComboSuppressTextUpdate = false; }
                    // The dues dialog comes first, then the customer's reward points are loaded.
                    await LoadRewardPointsForSelectedCustomerAsync();
                    // The caption is updated last, after the reward points have loaded.
                    UpdateBillingTabCaption();
                    return;
                }

                // Otherwise try to resolve typed text to an existing customer; otherwise offer to add.
                await EnsureCustomerSelectedOrAddAsync();
            }
            finally
            {
                // Runs on every Enter path, including the typed-text resolution, so the commit
                // guard is always released and the list always closes.
                _customerComboCommittingSelection = false;
                cmbCustomer.DroppedDown = false;
            }
        };
        // Updates the tab first. A customer is stored; anything else (the placeholder or no item)
        // clears the customer and all three prior-balance fields.
        cmbCustomer.SelectionChangeCommitted += async (_, _) =>
        {
            var tab = GetSelectedState();
            if (tab != null)
            {
                if (cmbCustomer.SelectedItem is Customer customer)
                {
                    tab.SelectedCustomerId = customer.CustomerId;
                    tab.SelectedCustomer = customer;
                }
                else
                {
                    tab.SelectedCustomerId = null;
                    tab.SelectedCustomer = null;
                    tab.PriorBalanceAtSelection = 0m;
                    tab.PriorBalanceRepayment = 0m;
                    tab.PriorBalanceLastCustomerId = null;
                }
            }
            // Choosing the placeholder is a full reset. The combo shows "Select", the list closes,
            // and reward points and the caption are reloaded for no customer.
            if (cmbCustomer.SelectedItem is NoCustomerItem)
            {
                var clearedTab = GetSelectedState();
                if (clearedTab != null)
                {
                    clearedTab.PriorBalanceAtSelection = 0m;
                    clearedTab.PriorBalanceRepayment = 0m;
                    clearedTab.PriorBalanceLastCustomerId = null;
                }
                // Show placeholder for a true reset (empty + customer clears).
                _customerComboSuppressTextUpdate = true;
                try
                {
                    cmbCustomer.Text = "Select";
                }
                finally
                {
                    _customerComboSuppressTextUpdate = false;
                }
                cmbCustomer.DroppedDown = false;
                await LoadRewardPointsForSelectedCustomerAsync();
                UpdateBillingTabCaption();
                return;
            }
            // A committed customer closes the list and writes its display text under both guards.
            // The commit flag stays set across the dues sync and the reward load, so the text
            // written here is not refiltered while those awaits run.
            if (cmbCustomer.SelectedItem is Customer selected)
            {
                _customerComboCommittingSelection = true;
                try
                {
                    _customerComboSuppressTextUpdate = true;
                    try
                    {
                        cmbCustomer.DroppedDown = false;
                        _customerComboEditorText = GetBillingCustomerDisplayText(selected);
                        cmbCustomer.Text = _customerComboEditorText;
                        cmbCustomer.SelectionStart = _customerComboEditorText.Length;
                        cmbCustomer.SelectionLength = 0;
                    }
                    finally
                    {
                        _customerComboSuppressTextUpdate = false;
                    }
                    var tabForCustomer = GetSelectedState();
                    if (tabForCustomer != null)
                        await SyncCustomerPriorBalanceUiAsync(tabForCustomer, allowPriorBalancePopup: true);
                    await LoadRewardPointsForSelectedCustomerAsync();
                }
                finally
                {
                    _customerComboCommittingSelection = false;
                }
            }
            else
                await LoadRewardPointsForSelectedCustomerAsync();
            UpdateBillingTabCaption();
        };
    }

    /// <summary>
    /// Counts as placeholder when the text is blank, equals "Select" in any letter case (for
    /// example " select "), or when the placeholder item is selected.
    /// </summary>
    private bool IsCustomerComboShowingPlaceholder()
    {
        var t = cmbCustomer.Text?.Trim() ?? "";
        return t.Length == 0
            || string.Equals(t, "Select", StringComparison.OrdinalIgnoreCase)
            || cmbCustomer.SelectedItem is NoCustomerItem;
    }

    /// <summary>
    /// Acts only when no customer is chosen and the placeholder is showing. It deselects the item
    /// and empties both the visible text and the remembered editor text, so the user types into a
    /// blank box.
    /// </summary>
    private void ClearCustomerComboPlaceholderOnFocus()
    {
        if (_customerComboUpdating || _customerComboSuppressTextUpdate) return;
        if (cmbCustomer.SelectedItem is Customer) return;
        if (!IsCustomerComboShowingPlaceholder()) return;
        _customerComboSuppressTextUpdate = true;
        try
        {
            cmbCustomer.SelectedIndex = -1;
            cmbCustomer.Text = "";
            _customerComboEditorText = "";
        }
        finally
        {
            _customerComboSuppressTextUpdate = false;
        }
    }

    /// <summary>
    /// Does nothing if a customer is chosen or any text remains, so a half-typed query survives
    /// losing focus.
    /// </summary>
    private void RestoreCustomerComboPlaceholderIfEmpty()
    {
        if (_customerComboUpdating || _customerComboSuppressTextUpdate) return;
        if (cmbCustomer.SelectedItem is Customer) return;
        if ((cmbCustomer.Text?.Trim() ?? "").Length > 0) return;
        _customerComboSuppressTextUpdate = true;
        try
        {
            // Index 0 is selected below. RefreshCustomerComboAsync always places the placeholder
            // there; when the list is empty, the placeholder is added first so the index exists.
            if (cmbCustomer.Items.Count == 0)
                cmbCustomer.Items.Add(NoCustomerItem.Instance);
            cmbCustomer.SelectedIndex = 0;
            cmbCustomer.Text = "Select";
        }
        finally
        {
            _customerComboSuppressTextUpdate = false;
        }
    }

    /// <summary>
    /// After selecting a customer with positive due: optional modal to capture this bill's repayment toward the dues.
    /// Repeat customers get the modal again unless cleared later; changing customer resets repayment to default.
    /// </summary>
    private async Task SyncCustomerPriorBalanceUiAsync(BillingTabState state, bool allowPriorBalancePopup)
    {
        // With no customer on the tab and none reported by GetSelectedCustomerId, the three
        // prior-balance fields are reset to zero and no lookup is made.
        if (state.SelectedCustomer == null && GetSelectedCustomerId() == null)
        {
            state.PriorBalanceAtSelection = 0m;
            state.PriorBalanceRepayment = 0m;
            state.PriorBalanceLastCustomerId = null;
            return;
        }
        // The customer stored on the tab takes priority over the combo's selected item.
        var cust = state.SelectedCustomer ?? cmbCustomer.SelectedItem as Customer;
        if (cust == null) return;
        // The customer is reloaded by id so AmountDue is current and not taken from the cached
        // list object. If the lookup returns null, the tab state is left as it was.
        var fresh = await AppServices.CustomerRepository.GetByIdAsync(cust.CustomerId);
        if (fresh == null) return;
        // Repayment resets only when the customer changes. If customer 5 had 200 entered and
        // customer 7 is then chosen, the repayment becomes 0. Choosing the same customer again
        // keeps the earlier amount unless the dialog replaces it.
        if (state.PriorBalanceLastCustomerId.HasValue
            && state.PriorBalanceLastCustomerId.Value != fresh.CustomerId)
            state.PriorBalanceRepayment = 0m;
        state.PriorBalanceLastCustomerId = fresh.CustomerId;
        state.SelectedCustomer = fresh;
        // Dues of 0.005 or less count as none: 0.004 sets both the due and the repayment to zero
        // and skips the dialog.
        if (fresh.AmountDue <= 0.005m)
        {
            state.PriorBalanceAtSelection = 0m;
            state.PriorBalanceRepayment = 0m;
            return;
        }
        // The due is recorded even when the popup is not allowed or is switched off in settings.
        state.PriorBalanceAtSelection = fresh.AmountDue;
        if (!allowPriorBalancePopup) return;
        if (!_showCustomerPriorBalancePopup)
        {
            return;
        }
        // Cancelling the dialog leaves the previous repayment in place; only OK replaces it.
        using var dlg = new CustomerPriorBalanceForm(fresh.AmountDue);
        if (dlg.ShowDialog(this) == DialogResult.OK)
            state.PriorBalanceRepayment = dlg.RepaymentAmount;
    }

    /// <summary>
    /// Resolves typed text when Enter is pressed with no item chosen. It returns without action for
    /// the placeholder item, a chosen customer, blank text or "Select".
    /// </summary>
    private async Task EnsureCustomerSelectedOrAddAsync()
    {
        if (cmbCustomer.SelectedItem is NoCustomerItem)
            return;
        if (cmbCustomer.SelectedItem is Customer) return;
        var query = cmbCustomer.Text?.Trim();
        if (string.IsNullOrWhiteSpace(query) || string.Equals(query, "Select", StringComparison.OrdinalIgnoreCase))
            return;
        Customer? found = null;
        // A direct phone lookup is tried only when mobiles are shown and the query is at least six
        // digits: "987654" is looked up, while "98765" goes straight to the search.
        if (_billingCustomerShowMobile && query.All(char.IsDigit) && query.Length >= 6)
            found = await AppServices.CustomerRepository.GetByPhoneAsync(query);
        if (found == null)
        {
            // Search results are narrowed in order: an exact block match, then an exact name match
            // (both ignoring case), then a sole result. For "A1" with blocks "A1" and "A12", A1 is
            // chosen; for "Ra" with one result "Ravi", Ravi is chosen.
            var candidates = await AppServices.CustomerRepository.SearchForBillingAsync(query, _billingCustomerShowName,
                _billingCustomerShowBlock, _billingCustomerShowMobile);
            if (_billingCustomerShowBlock)
                found = candidates.FirstOrDefault(c => !string.IsNullOrWhiteSpace(c.BlockNumber) && c.BlockNumber.Equals(query, StringComparison.OrdinalIgnoreCase));
            if (found == null && _billingCustomerShowName)
                found = candidates.FirstOrDefault(c => !string.IsNullOrWhiteSpace(c.Name) && c.Name.Equals(query, StringComparison.OrdinalIgnoreCase));
            if (found == null && candidates.Count == 1)
                found = candidates[0];
        }
        if (found != null)
        {
            // Both guards are held while the selection and text are written, so
            // SelectedIndexChanged and TextChanged return at their guard checks.
            _customerComboCommittingSelection = true;
            _customerComboSuppressTextUpdate = true;
            try
            {
                cmbCustomer.SelectedItem = found;
                _customerComboEditorText = GetBillingCustomerDisplayText(found);
                cmbCustomer.Text = _customerComboEditorText;
                cmbCustomer.SelectionStart = _customerComboEditorText.Length;
                cmbCustomer.SelectionLength = 0;
            }
            finally
            {
                _customerComboSuppressTextUpdate = false;
                _customerComboCommittingSelection = false;
            }
            // Tab state is set after the combo shows the customer, so any dues dialog appears with
            // the name already visible.
            var tabSel = GetSelectedState();
            if (tabSel != null)
            {
                tabSel.SelectedCustomerId = found.CustomerId;
                tabSel.SelectedCustomer = found;
                await SyncCustomerPriorBalanceUiAsync(tabSel, allowPriorBalancePopup: true);
            }
            UpdateBillingTabCaption();
            await LoadRewardPointsForSelectedCustomerAsync();
            return;
        }
        var r = MessageBox.Show($"Customer \"{query}\" not found.\n\nAdd new customer?", "Customer", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        if (r != DialogResult.Yes) return;
        // The add form is prefilled from the query: a name when it contains any letter, a phone
        // when it is all digits. "A1" gives name "A1" and no phone; "12-34" gives neither.
        var name = query.Any(char.IsLetter) ? query : "";
        var phone = query.All(char.IsDigit) ? query : "";
        using var frm = new CustomerEditForm(null, name, phone);
        if (frm.ShowDialog(this) != DialogResult.OK)
            return;
        // Reloads the list and tries to select the new customer by phone, and failing that by an
        // exact match on the query.
        await RefreshCustomerComboAsync(query, phone);
        await LoadRewardPointsForSelectedCustomerAsync();
    }

    /// <summary>
    /// Rebuilds the combo from every customer and chooses what to select. The autocomplete source
    /// gets each visible field and, when both name and mobile are shown, "Name (mobile)" entries.
    /// </summary>
    private async Task RefreshCustomerComboAsync(string? selectQuery = null, string? preferPhone = null, int? selectCustomerId = null)
    {
        var all = await AppServices.CustomerRepository.GetAllAsync();
        var ac = new AutoCompleteStringCollection();
        foreach (var c in all)
        {
            if (_billingCustomerShowName && !string.IsNullOrWhiteSpace(c.Name)) ac.Add(c.Name);
            if (_billingCustomerShowBlock && !string.IsNullOrWhiteSpace(c.BlockNumber)) ac.Add(c.BlockNumber);
            if (_billingCustomerShowMobile)
            {
                if (!string.IsNullOrWhiteSpace(c.Phone)) ac.Add(c.Phone);
                if (!string.IsNullOrWhiteSpace(c.AlternateMobile)) ac.Add(c.AlternateMobile);
            }

            if (_billingCustomerShowName && _billingCustomerShowMobile)
            {
                // The primary phone is preferred and the alternate mobile is used only when the
                // primary is blank.
                var displayMobile = string.IsNullOrWhiteSpace(c.Phone) ? c.AlternateMobile : c.Phone;
                if (!string.IsNullOrWhiteSpace(displayMobile) && !string.IsNullOrWhiteSpace(c.Name))
                    ac.Add($"{c.Name} ({displayMobile})");
            }
        }
        cmbCustomer.AutoCompleteCustomSource = ac;
        // Selection priority is an explicit customer id, then a phone lookup, then an exact
        // case-insensitive match of the query against the visible name, block, phone or alternate
        // mobile fields.
        Customer? keepCustomer = null;
        if (selectCustomerId is int keepId)
            keepCustomer = all.FirstOrDefault(c => c.CustomerId == keepId);
        Customer? toSelect = keepCustomer;
        if (toSelect == null && !string.IsNullOrWhiteSpace(preferPhone))
            toSelect = await AppServices.CustomerRepository.GetByPhoneAsync(preferPhone);
        if (toSelect == null && !string.IsNullOrWhiteSpace(selectQuery))
            toSelect = all.FirstOrDefault(c =>
                (_billingCustomerShowName && !string.IsNullOrWhiteSpace(c.Name) && c.Name.Equals(selectQuery, StringComparison.OrdinalIgnoreCase)) ||
                (_billingCustomerShowBlock && !string.IsNullOrWhiteSpace(c.BlockNumber) && c.BlockNumber.Equals(selectQuery, StringComparison.OrdinalIgnoreCase)) ||
                (_billingCustomerShowMobile && !string.IsNullOrWhiteSpace(c.Phone) && c.Phone.Equals(selectQuery, StringComparison.OrdinalIgnoreCase)) ||
                (_billingCustomerShowMobile && !string.IsNullOrWhiteSpace(c.AlternateMobile) && c.AlternateMobile.Equals(selectQuery, StringComparison.OrdinalIgnoreCase)));
        // While the list is cleared and refilled, the updating flag makes the TextChanged,
        // SelectedIndexChanged, DropDown and TextUpdate handlers return early.
        _customerComboUpdating = true;
        try
        {
            // WinForms does not allow Items to be changed while a DataSource is bound, so the
            // binding is removed before clearing.
            cmbCustomer.DataSource = null;
            cmbCustomer.Items.Clear();
            // The placeholder is always item 0, and the placeholder-restore code relies on this.
            cmbCustomer.Items.Add(NoCustomerItem.Instance);
            foreach (var c in all)
                cmbCustomer.Items.Add(c);
            if (toSelect != null)
            {
                cmbCustomer.SelectedItem = toSelect;
                _customerComboEditorText = GetBillingCustomerDisplayText(toSelect);
                cmbCustomer.Text = _customerComboEditorText;
            }
            else
            {
                // With nothing to select, the placeholder is shown and the editor text is left
                // empty, so a later focus starts from a blank box.
                cmbCustomer.SelectedIndex = 0;
                cmbCustomer.Text = "Select";
                _customerComboEditorText = "";
            }
        }
        finally
        {
            _customerComboUpdating = false;
        }
        UpdateBillingTabCaption();
    }

    /// <summary>
    /// Sets fixed 200×32 owner-drawn tabs. MouseDown is removed before it is added, so repeated
    /// calls keep a single subscription.
    /// </summary>
    private void ConfigureBillingTabChrome()
    {
        tabsBilling.DrawMode = TabDrawMode.OwnerDrawFixed;
        tabsBilling.SizeMode = TabSizeMode.Fixed;
        tabsBilling.ItemSize = new Size(200, 32);
        tabsBilling.DrawItem += TabsBilling_DrawItem;
        tabsBilling.MouseDown -= TabsBilling_MouseDown;
        tabsBilling.MouseDown += TabsBilling_MouseDown;
    }

    /// <summary>
    /// Selects the tab under the pointer on mouse down by hit-testing each tab rectangle, and stops
    /// at the first match.
    /// </summary>
    private void TabsBilling_MouseDown(object? sender, MouseEventArgs e)
    {
        if (sender is not TabControl tc)
            return;
        for (var i = 0; i < tc.TabPages.Count; i++)
        {
            if (tc.GetTabRect(i).Contains(e.Location))
            {
                if (tc.SelectedIndex != i)
                    tc.SelectedIndex = i;
                return;
            }
        }
    }

    /// <summary>
    /// Uses the index captured for a close once, then resets it to -1 so a stale value is not
    /// reused. An out-of-range index falls back to the selected index: a captured 5 with three tabs
    /// closes the selected tab.
    /// </summary>
    private TabPage? ResolveBillingTabForClose()
    {
        var idx = _billingTabCloseCaptureIndex;
        _billingTabCloseCaptureIndex = -1;
        if (idx < 0 || idx >= tabsBilling.TabPages.Count)
            idx = tabsBilling.SelectedIndex;
        if (idx < 0 || idx >= tabsBilling.TabPages.Count)
            return tabsBilling.SelectedTab;
        return tabsBilling.TabPages[idx];
    }

    /// <summary>
    /// Only pages whose Tag is a BillingTabState are closed. The bill counts as unsaved when the
    /// grid has any non-placeholder row or any total, discount or final amount is positive.
    /// </summary>
    private void CloseBillingTabPage(TabPage tab, bool confirmIfUnsaved)
    {
        if (tab.Tag is not BillingTabState st)
            return;
        var g = st.Grid;
        var hasRows = g != null && g.Rows.Cast<DataGridViewRow>().Any(r => !r.IsNewRow);
        var hasActivity = st.TotalAmount > 0m || st.DiscountAmount > 0m || st.FinalAmount > 0m;
        if (confirmIfUnsaved && (hasRows || hasActivity))
        {
            var r = MessageBox.Show("This bill has items or amounts entered but not billed.\n\nClose this bill tab without saving?",
                "Close Bill Tab", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (r != DialogResult.Yes)
                return;
        }
        // The state, the page and its controls are removed. The newly selected page is remembered,
        // and closing the last tab opens a fresh bill, so at least one tab remains.
        _tabStates.Remove(st);
        tabsBilling.TabPages.Remove(tab);
        tab.Dispose();
        _billingTabPrevPage = tabsBilling.SelectedTab;
        if (tabsBilling.TabPages.Count == 0)
            AddNewBillTab();
    }

    /// <summary>
    /// The selected tab uses the theme colours with white text. The others cycle through four
    /// palettes by index modulo 4, so tab 5 uses the same palette as tab 1.
    /// </summary>
    private void TabsBilling_DrawItem(object? sender, DrawItemEventArgs e)
    {
        if (sender is not TabControl tc || e.Index < 0 || e.Index >= tc.TabPages.Count)
            return;

        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        var page = tc.TabPages[e.Index];
        var selected = (e.State & DrawItemState.Selected) != 0;
        var tabBounds = e.Bounds;

        Color top, bottom, border, textColor;
        if (selected)
        {
            top = BillingScreenTheme.TabSelectedTop;
            bottom = BillingScreenTheme.TabSelectedBottom;
            border = BillingScreenTheme.TabSelectedBorder;
            textColor = Color.White;
        }
        else
        {
            (Color T, Color B, Color Br, Color Text) style = (e.Index % 4) switch
            {
                0 => (Color.FromArgb(200, 228, 250), Color.FromArgb(170, 210, 242), Color.FromArgb(120, 170, 220), BillingScreenTheme.TextDark),
                1 => (Color.FromArgb(210, 220, 245), Color.FromArgb(185, 200, 235), Color.FromArgb(130, 150, 210), BillingScreenTheme.TextDark),
                2 => (Color.FromArgb(195, 235, 248), Color.FromArgb(165, 215, 238), Color.FromArgb(110, 180, 215), BillingScreenTheme.TextDark),
                _ => (Color.FromArgb(218, 228, 248), Color.FromArgb(190, 205, 235), Color.FromArgb(145, 165, 210), BillingScreenTheme.TextDark)
            };
            top = style.T;
            bottom = style.B;
            border = style.Br;
            textColor = style.Text;
        }

        using (var br = new System.Drawing.Drawing2D.LinearGradientBrush(tabBounds, top, bottom, System.Drawing.Drawing2D.LinearGradientMode.Vertical))
            g.FillRectangle(br, tabBounds);
        using (var pen = new Pen(border, 1))
            g.DrawRectangle(pen, new Rectangle(tabBounds.X, tabBounds.Y, tabBounds.Width - 1, tabBounds.Height - 1));

        // Captions stay on one line, centred, and are cut with an ellipsis when wider than the
        // 200-pixel tab.
        var flags = TextFormatFlags.SingleLine | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis;
        TextRenderer.DrawText(g, page.Text, tc.Font, tabBounds, textColor, flags);
    }

    private void ConfigurePaymentModeCombo()
    {
        // The placeholder entry gets its prompt text. Modes with a fee above 0.001 percent show it
        // with two decimals, so a fee of 2.5 reads "Card (2.50% fee)" and a fee of 0 shows the
        // name only.
        cmbPaymentMode.Format += (_, e) =>
        {
            if (e.ListItem is NoPaymentModeItem)
            {
                e.Value = "Select payment mode";
                return;
            }
            if (e.ListItem is PaymentMode pm)
            {
                e.Value = pm.FeePercent > 0.001m
                    ? $"{pm.Name} ({pm.FeePercent:N2}% fee)"
                    : pm.Name;
            }
        };
        // Ignores selection changes made while the combo is being refilled. Otherwise it copies
        // the mode id and fee onto the active tab, resets both when no mode is chosen, and then
        // recomputes the final amount shown.
        cmbPaymentMode.SelectionChangeCommitted += (_, _) =>
        {
            if (_updatingPaymentModeCombo)
                return;
            var t = GetSelectedState();
            if (t == null) return;
            if (cmbPaymentMode.SelectedItem is PaymentMode pm)
            {
                t.SelectedPaymentModeId = pm.PaymentModeId;
                t.PaymentFeePercent = pm.FeePercent;
            }
            else
            {
                t.SelectedPaymentModeId = null;
                t.PaymentFeePercent = 0m;
            }
            ApplyFinalAmountToUi(t);
        };
    }
}
