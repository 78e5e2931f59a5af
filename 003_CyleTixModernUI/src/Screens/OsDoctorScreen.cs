/*
 * Event handlers for an OS doctor screen. LoadAsync turns each line of
 * LocalSecurityAudit.DoctorCheck into a pass-or-review finding. It then adds the Explorer Hidden
 * registry value and the names of network interfaces that are up. LoadUsbAsync reports USB storage
 * policy from two registry values, plus an autorun inspection of each ready removable drive. The
 * repair and vaccinate actions each reload their list afterwards, and shredding runs one chosen
 * file on the thread pool.
 */
using System.Net.NetworkInformation;
using CyleTix.ModernUI;
using CyleTix.ModernUI.Controls;
using CyleTix.ModernUI.Engine;

namespace CyleTix.ModernUI.Screens;

internal sealed partial class OsDoctorScreen : FeatureTabsScreen
{
    private Task LoadAsync()
    {
        // The title is the text before the first colon. A line passes only when it ends with ": 0"
        // or "Not set"; anything else is marked for review.
        var entries = LocalSecurityAudit.DoctorCheck()
            .Split(Environment.NewLine, StringSplitOptions.None)
            .Select(s => new LuxuryFindingList.Item(
                s.Split(':', StringSplitOptions.None)[0],
                s,
                T(s.EndsWith(": 0") || s.EndsWith("Not set") ? "vapt.pass" : "vapt.review"),
                s.EndsWith(": 0") || s.EndsWith("Not set"),
                null,
                null,
                null,
                null,
                false)).ToList();
        // A missing Hidden value shows as "default".
        entries.Add(new LuxuryFindingList.Item(T("lux.doctor.explorer"), $"HKCU Explorer Advanced · Hidden={LocalSecurityAudit.Read(Microsoft.Win32.RegistryHive.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced", "Hidden") ?? "default"}", T("lux.observed"), null, null, null, null, null, false));
        // Joins the names of interfaces whose status is Up; with none up, the detail is empty.
        entries.Add(new LuxuryFindingList.Item(T("lux.doctor.network"), string.Join(" · ", NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == OperationalStatus.Up).Select(n => n.Name)), T("lux.observed"), null, null, null, null, null, false));
        policies.SetItems(entries);
        return Task.CompletedTask;
    }

    private Task RepairAsync()
    {
        if (Confirm("vapt.doctor.confirm"))
        {
            LocalSecurityAudit.RepairUserPolicies();
            // Returns the reload task so the list shows the state after repair.
            return LoadAsync();
        }

        return Task.CompletedTask;
    }

    private Task LoadUsbAsync()
    {
        object? writeProtect = LocalSecurityAudit.Read(Microsoft.Win32.RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Control\StorageDevicePolicies", "WriteProtect");
        object? usbStart = LocalSecurityAudit.Read(Microsoft.Win32.RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Services\USBSTOR", "Start");
        var items = new List<LuxuryFindingList.Item>();
        // Status precedence is checked in order. USBSTOR Start 4 shows blocked, whatever
        // WriteProtect is. Otherwise WriteProtect 1 shows read-only, and anything else shows full
        // access. Missing values count as Start 3 and WriteProtect 0, so a machine with neither
        // key reads as full.
        items.Add(new LuxuryFindingList.Item(T("lux.doctor.usb.mode"), $"WriteProtect={writeProtect ?? 0} · USBSTOR Start={usbStart ?? "default"}", T(Convert.ToInt32(usbStart ?? 3) == 4 ? "lux.camera.blocked" : Convert.ToInt32(writeProtect ?? 0) == 1 ? "lux.doctor.usb.readonly" : "lux.doctor.usb.full"), null, null, null, null, null, false));
        // IsReady skips empty removable slots, since reading VolumeLabel or DriveFormat on a drive
        // that is not ready throws.
        foreach (var drive in DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Removable && d.IsReady))
        {
            var inspection = UsbVaccineHelper.InspectAutorun(drive.RootDirectory.FullName);
            items.Add(new LuxuryFindingList.Item(drive.Name, drive.VolumeLabel + " · " + drive.DriveFormat, T(inspection.Suspicious ? "vapt.review" : "lux.doctor.usb.clean"), !inspection.Suspicious, null, null, null, null, false));
        }
        devices.SetItems(items);
        return Task.CompletedTask;
    }

    private Task VaccinateUsbAsync()
    {
        UsbVaccineHelper.VaccinateRemovableDrives();
        // Rescans afterwards so the drive list reflects the vaccination.
        return LoadUsbAsync();
    }

    private async Task ShredAsync()
    {
        using var open = new OpenFileDialog { Title = T("vapt.shred.choose"), Multiselect = false };
        // Confirmation is asked only after a file was chosen; cancelling either step returns
        // without shredding.
        if (open.ShowDialog(FindForm()) != DialogResult.OK || !Confirm("vapt.shred.confirm")) return;
        // After shredding, every pass label is set to complete together, because the call gives no
        // per-pass progress here.
        await Task.Run(() => SecureFileShredder.Shred(open.FileName, null, null)); foreach (var p in passes) p.Text = T("lux.complete"); result.Text = T("vapt.shred.done");
    }
}
