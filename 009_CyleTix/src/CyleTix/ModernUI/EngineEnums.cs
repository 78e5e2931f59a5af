namespace CyleTix.ModernUI.Engine;

// The enums the 003 Engine files included in this agent need (Records.cs, QuarantineActionResult.cs),
// exactly as 003 Engine/AntivirusEngine.cs declares them. AntivirusEngine.cs itself is the GUI's
// scan-engine contract (Windows Forms, service control) and is not compiled here; the GUI compiles
// only its own copy.
public enum DefaultAction { Ask, AutoQuarantine }
public enum LogSeverity { Info, Detection, Blocked, Update }
public enum ProxyKind { None, Http, Socks5 }
public enum LicenseState { Licensed, Trial, Expired }
public enum QuarantineOutcome { Quarantined, PendingRemoval, AlreadyRemoved, Failed, Skipped, WindowsAntivirusOwned }
