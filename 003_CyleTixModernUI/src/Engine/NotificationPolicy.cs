/*
 * Turns the stored notification toggles into a decision on whether to show a toast and play a
 * sound.
 */
using System.Windows.Forms;

namespace CyleTix.ModernUI.Engine;

public readonly record struct NotifyDecision(bool ShowToast, bool PlaySound);

public static class NotificationPolicy
{
    public const string KeyDesktopNotifications = "gen.desktopNotifications";
    public const string KeySoundOnDetection = "gen.soundOnDetection";
    public const string KeyDoNotDisturb = "not.doNotDisturb";
    public const string KeySilentGaming = "not.silentFullscreen";
    public const string KeyUpdateNotifications = "not.updateNotifications";

    public static NotifyDecision Decide(NotifyCategory category, bool critical)
    {
        var sound = GuiLocalSettings.GetBool(KeySoundOnDetection, false);
        // Critical notices always show a toast and ignore every toggle except the sound setting.
        if (critical) return new NotifyDecision(true, sound);

        var desktop = GuiLocalSettings.GetBool(KeyDesktopNotifications, true);
        var dnd = GuiLocalSettings.GetBool(KeyDoNotDisturb, false);
        var silentGaming = GuiLocalSettings.GetBool(KeySilentGaming, false);
        var updates = GuiLocalSettings.GetBool(KeyUpdateNotifications, true);

        // Turning off desktop notifications, Do Not Disturb or silent fullscreen each suppresses
        // non-critical toasts.
        var show = desktop && !dnd && !silentGaming;
        if (category == NotifyCategory.Update && !updates) show = false;
        // Non-critical notices never play a sound, even when sound on detection is enabled.
        return new NotifyDecision(show, false);
    }

    public static bool AllowNonCritical(NotifyCategory category) => Decide(category, false).ShowToast;
}
