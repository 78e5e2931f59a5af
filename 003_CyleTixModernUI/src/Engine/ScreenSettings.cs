/*
 * Immutable on/off switch records for web protection, notifications and privacy, compared by value
 * rather than by reference.
 */
namespace CyleTix.ModernUI.Engine;

public sealed record WebSettings(bool HttpsScanning, bool DownloadIntelligence, bool RealtimeAlerts);

public sealed record NotificationSettings(bool DoNotDisturb, bool SilentWhenFullscreen, bool UpdateNotifications);

public sealed record PrivacySettings(bool ShareThreatSamples, bool ShareUsageData);
