/*
 * Builds a fixed-size dialog that lists the drives returned by DriveScanScope.ListSelectableDrives
 * and lets the operator tick the ones to scan. Fixed drives start ticked. Each list row is added
 * in the same order as _entries, so row i always stands for _entries[i]. Start copies the Root of
 * every ticked row into SelectedRoots and closes, while Cancel closes without touching it. When
 * there are no drives at all, Start is disabled and the hint shows a "none" message instead.
 */
using System.IO;
using CyleTix.ModernUI.Engine;

namespace CyleTix.ModernUI.Controls;

/// <summary>Lets the operator pick which drives to scan (removable listed but unchecked).</summary>
internal sealed class DrivePickerDialog : Form
{
    private readonly CheckedListBox _list = new();
    /// <summary>
    /// Drive records in list order; the row index in _list is the index into this list, which is
    /// how checked rows map back to drive roots.
    /// </summary>
    private readonly List<DriveScanScope.DriveEntry> _entries;

    public IReadOnlyList<string> SelectedRoots { get; private set; } = Array.Empty<string>();

    public DrivePickerDialog()
    {
        Text = Localization.L.T("scan.dlg.drives");
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(480, 360);
        BackColor = Theme.AppBackground;
        Font = Theme.Body(10f);

        // Materialised once, so the order used to fill the list is the same order read back in the
        // Start handler.
        _entries = DriveScanScope.ListSelectableDrives().ToList();

        var hint = new Label
        {
            Text = Localization.L.T("scan.dlg.drives.hint_recursive"),
            Location = new Point(16, 12),
            Size = new Size(448, 48),
            ForeColor = Theme.TextMuted,
        };
        Controls.Add(hint);

        _list.Location = new Point(16, 56);
        _list.Size = new Size(448, 240);
        _list.CheckOnClick = true;
        // With IntegralHeight off, the box keeps exactly the 240 px given rather than shrinking to
        // a whole number of rows.
        _list.IntegralHeight = false;
        foreach (var e in _entries)
        {
            // Default-check fixed drives only; removable unchecked.
            _list.Items.Add(e.DisplayName, e.Type == DriveType.Fixed);
        }
        Controls.Add(_list);

        var start = new FlatButton
        {
            Text = Localization.L.T("scan.btn.drives.start"),
            Kind = ButtonKind.Primary,
            AccentColor = Theme.Primary,
            Size = new Size(160, 36),
            Location = new Point(188, 310),
        };
        start.Click += (_, _) =>
        {
            var roots = new List<string>();
            for (var i = 0; i < _list.Items.Count; i++)
            {
                // The bound check stops a row index from reading past _entries.
                if (_list.GetItemChecked(i) && i < _entries.Count)
                    roots.Add(_entries[i].Root);
            }
            SelectedRoots = roots;
            // If nothing is ticked the dialog still closes, but as Cancel with an empty
            // SelectedRoots. A caller that sees OK therefore always has at least one root.
            DialogResult = roots.Count > 0 ? DialogResult.OK : DialogResult.Cancel;
            Close();
        };
        Controls.Add(start);

        var cancel = new FlatButton
        {
            Text = Localization.L.T("common.cancel"),
            Kind = ButtonKind.Outline,
            AccentColor = Theme.Primary,
            Size = new Size(100, 36),
            Location = new Point(364, 310),
        };
        cancel.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        Controls.Add(cancel);

        // Runs after both buttons exist, so it can disable Start and swap the hint text that was
        // already placed.
        if (_entries.Count == 0)
        {
            start.Enabled = false;
            hint.Text = Localization.L.T("scan.dlg.drives.none");
        }
    }
}
