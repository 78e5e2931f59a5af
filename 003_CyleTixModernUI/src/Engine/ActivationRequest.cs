/*
 * Immutable record bundling the license key, product, app version, hardware id and device details,
 * plus optional contact fields that default to empty.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CyleTix.ModernUI.Engine;

public sealed record ActivationRequest(
    string LicenseKey, string ProductId, string AppVersion, string HwId,
    string DeviceName, string OsVersion, string Locale,
    string CustomerEmail = "", string CountryCode = "", string Phone = "");
