

/*
 * Lists the five visual styles a button in this UI can be given.
 */
using CyleTix.ModernUI.Engine;

using CyleTix.ModernUI.Localization;

using CyleTix.OfflineLicensing;

using CyleTix.Telemetry;

using CyleTix.Vapt;

namespace CyleTix.ModernUI.Controls;

internal enum ButtonKind { Primary, Soft, Outline, Danger, Secondary }
