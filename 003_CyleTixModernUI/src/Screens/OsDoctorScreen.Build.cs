using CyleTix.ModernUI.Engine;
namespace CyleTix.ModernUI.Screens;

/// <summary>OS Doctor: user-policy check and repair, USB doctor, and the secure file shredder.</summary>
internal sealed partial class OsDoctorScreen
{
    private readonly LuxuryFindingList policies;
    private readonly LuxuryFindingList devices;
    private readonly Label[] passes;
    private readonly Label result;

    public OsDoctorScreen(IScanEngine engine) : base(engine, "vapt.doctor.title", "vapt.doctor.subtitle", "vapt.doctor.tab.policy", "vapt.doctor.tab.usb", "vapt.doctor.tab.shredder")
    {
        var doctor = Page();
        Hero(doctor, "vapt.doctor.title", "vapt.doctor.note");
        Action(doctor, 140, "vapt.doctor.check", LoadAsync);
        Action(doctor, 140, "vapt.doctor.repair", RepairAsync, 300);
        policies = Output(doctor, 198, 520);

        var usb = Page();
        Hero(usb, "lux.doctor.usb", "lux.doctor.usb.note");
        Action(usb, 140, "lux.doctor.usb.check", LoadUsbAsync);
        Action(usb, 140, "lux.doctor.usb.vaccinate", VaccinateUsbAsync, 300);
        devices = Output(usb, 198, 520);

        var shred = Page();
        Hero(shred, "vapt.shred.title", "vapt.shred.note");
        passes = Metrics(shred, 138, (T("lux.ready"), "vapt.shred.pass.zero"), (T("lux.ready"), "vapt.shred.pass.one"), (T("lux.ready"), "vapt.shred.pass.random"));
        result = Copy(shred, "vapt.shred.idle", 262, 52);
        Action(shred, 326, "vapt.shred.choose", ShredAsync);

        // Each list is read the first time its page shows, so building the screen touches neither
        // the registry nor the drives.
        bool policyLoaded = false, usbLoaded = false;
        doctor.VisibleChanged += async (_, _) => { if (doctor.Visible && !policyLoaded) { policyLoaded = true; try { await LoadAsync(); } catch { policyLoaded = false; } } };
        usb.VisibleChanged += async (_, _) => { if (usb.Visible && !usbLoaded) { usbLoaded = true; try { await LoadUsbAsync(); } catch { usbLoaded = false; } } };
        CompactUtilityPages();
        UpdatePage();
    }
}
