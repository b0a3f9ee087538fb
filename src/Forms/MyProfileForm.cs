/*
 * Loads and saves the shop profile. On load, each text box is filled from the AppSettings key that
 * equals its Name, and each image comes from its stored path or else the fixed local file. Save
 * stays disabled until this has finished. Saving sends the shop name, address and phone through
 * PortalShopProfileApplier and writes the bank keys straight to AppSettings. An image is written
 * only if it was replaced since the last save, which the picker callbacks track by setting
 * _logoChanged and _qrChanged.
 */
using BillingApp.Helpers;
using BillingApp.Services;

namespace BillingApp.Forms;

/// <summary>
/// The shop profile printed on bills: name, address, phone, bank details (tax invoice), and the
/// logo and QR images saved under <see cref="LocalDataPaths"/>. Text boxes are named after their
/// AppSettings keys.
/// </summary>
public sealed class MyProfileForm : Form
{
    /// <summary>
    /// Only these keys are written directly by SaveAsync; the shop name, address and phone go
    /// through PortalShopProfileApplier instead.
    /// </summary>
    private static readonly string[] BankKeys = { "ProfileBankName", "ProfileBankIfsc", "ProfileBankAccount", "ProfileBankHolderName" };
    /// <summary>
    /// The text boxes keyed by their settings key, filled by the constructor loop.
    /// </summary>
    private readonly Dictionary<string, TextBox> _boxes = new();
    private readonly PictureBox _picLogo = new(), _picQr = new();
    /// <summary>
    /// Set by a picker's callback when an image is chosen, and cleared only after a save that did
    /// not throw.
    /// </summary>
    private bool _logoChanged, _qrChanged;
    private readonly Button _btnSave = new() { Name = "btnSave", Text = "Save", Width = 110, Height = 32, Enabled = false };
    private readonly Label _lblStatus = new() { Name = "lblStatus", AutoSize = true };

    public MyProfileForm()
    {
        Text = "My Profile";
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(640, 620);
        AutoScroll = true;
        UITheme.ApplyForm(this);

        var layout = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(16), ColumnCount = 2, BackColor = UITheme.PanelBackColor };
        void Row(string label, Control input)
        {
            layout.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(3, 8, 12, 3) });
            layout.Controls.Add(input);
        }
        foreach (var (key, label) in new[] { ("ShopName", "Shop name"), ("ShopAddress", "Address"), ("ShopPhone", "Phone"),
                     ("ProfileBankName", "Bank name"), ("ProfileBankIfsc", "IFSC"), ("ProfileBankAccount", "Account number"), ("ProfileBankHolderName", "Account holder") })
        {
            // Only the address box is multiline and taller.
            var box = new TextBox { Name = key, Width = 360, Multiline = key == "ShopAddress", Height = key == "ShopAddress" ? 60 : 24 };
            _boxes[key] = box;
            Row(label, box);
        }
        Row("Shop logo", ImagePicker(_picLogo, () => _logoChanged = true));
        Row("Shop QR code", ImagePicker(_picQr, () => _qrChanged = true));
        Row("", _btnSave);
        Row("", _lblStatus);
        Controls.Add(layout);
        UITheme.ApplySuccessButton(_btnSave);
        _btnSave.Click += async (_, _) => await SaveAsync();
        Load += async (_, _) => await LoadProfileAsync();
    }

    /// <summary>
    /// changed runs only after the file dialog returns OK. If ReadCopy returns null, the flag is
    /// still set, but SaveAsync skips a null image.
    /// </summary>
    private Control ImagePicker(PictureBox pic, Action changed)
    {
        pic.Size = new Size(140, 100);
        pic.SizeMode = PictureBoxSizeMode.Zoom;
        pic.BorderStyle = BorderStyle.FixedSingle;
        pic.BackColor = Color.White;
        var btn = new Button { Text = "Load image…", Width = 120, Height = 30 };
        UITheme.ApplyStandardButton(btn);
        btn.Click += (_, _) =>
        {
            using var ofd = new OpenFileDialog { Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp;*.gif|All files|*.*" };
            if (ofd.ShowDialog(this) != DialogResult.OK) return;
            pic.Image = ReadCopy(ofd.FileName);
            changed();
        };
        var panel = new FlowLayoutPanel { AutoSize = true };
        panel.Controls.AddRange(new Control[] { pic, btn });
        return panel;
    }

    /// <summary>A copy, so the file itself is not held open (and can be overwritten on save).</summary>
    private static Image? ReadCopy(string path)
    {
        try
        {
            using var img = Image.FromFile(path);
            // The Bitmap constructor draws the pixels into a new image, so disposing img at the
            // end of the using releases the file.
            return new Bitmap(img);
        }
        catch (Exception ex)
        {
            // An unreadable file is logged and gives null instead of an exception.
            Logger.Warning("Could not load image " + path + ": " + ex.Message);
            return null;
        }
    }

    private async Task LoadProfileAsync()
    {
        foreach (var (key, box) in _boxes)
        {
            var raw = (await AppServices.AppSettingsRepository.GetValueAsync(key))?.Trim() ?? "";
            // A missing value and a stored "0" both show as an empty box.
            box.Text = raw == "0" ? "" : raw;
        }
        // As the billing screen reads them: the stored path, else the local file if present.
        foreach (var (key, local, pic) in new[] { ("ShopLogoPath", LocalDataPaths.ShopLogoPath, _picLogo), ("ShopQrCodePath", LocalDataPaths.ShopQrCodePath, _picQr) })
        {
            var path = (await AppServices.AppSettingsRepository.GetValueAsync(key))?.Trim() ?? "";
            // If the stored path is blank or points to a file that no longer exists, the local
            // path is used. If that file is also absent, the picture stays empty.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) path = local;
            if (File.Exists(path)) pic.Image = ReadCopy(path);
        }
        _btnSave.Enabled = true;
    }

    private async Task SaveAsync()
    {
        _btnSave.Enabled = false;
        try
        {
            // Only these three profile fields go through the applier; the bank fields below are
            // written key by key.
            await PortalShopProfileApplier.ApplyAsync(_boxes["ShopName"].Text, _boxes["ShopAddress"].Text, _boxes["ShopPhone"].Text);
            foreach (var key in BankKeys)
                await AppServices.AppSettingsRepository.SetValueAsync(key, _boxes[key].Text.Trim());
            // Images are written only when they were replaced and actually loaded.
            if (_logoChanged && _picLogo.Image != null) await SaveImageAsync(_picLogo.Image, LocalDataPaths.ShopLogoPath, "ShopLogoPath");
            if (_qrChanged && _picQr.Image != null) await SaveImageAsync(_picQr.Image, LocalDataPaths.ShopQrCodePath, "ShopQrCodePath");
            // The flags are reset only after every write has succeeded. After an exception they
            // stay set, so the next save writes the images again.
            _logoChanged = _qrChanged = false;
            _lblStatus.Text = "Profile saved.";
        }
        catch (Exception ex)
        {
            Logger.Error("Profile save failed", ex);
            // The exception message goes to the status label; the finally block re-enables Save on
            // every path.
            _lblStatus.Text = "Save failed: " + ex.Message;
        }
        finally { _btnSave.Enabled = true; }
    }

    private static async Task SaveImageAsync(Image image, string path, string key)
    {
        // The folder is created first because Image.Save needs an existing directory. The image is
        // always written as PNG at the fixed path, and that path is then stored under the key.
        Directory.CreateDirectory(LocalDataPaths.Folder);
        image.Save(path, System.Drawing.Imaging.ImageFormat.Png);
        await AppServices.AppSettingsRepository.SetValueAsync(key, path);
    }
}
