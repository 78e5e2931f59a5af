// CyleTix.Vapt/Program.cs
using System.Net.NetworkInformation;
using System.Text.Json;

namespace CyleTix.Vapt;

/// <summary>
/// Three ways to prove target ownership before any scanning starts, and two where the caller vouches for it:
/// GuidedLocal (the user confirmed ownership in the app's guided audit) and ProvenPlatformAssessment (the
/// product's own platform, whose ownership is established outside the scanner).
/// </summary>
public enum OwnershipMode { LocalLanFirstParty, HttpToken, DnsTxt, GuidedLocal, ProvenPlatformAssessment }

// Named only by using aliases in the GUI (AntivirusEngine.cs, AgentClass.cs); no member is called.
public static class ZipDataVerification { }
public static class ZipTestPolicy { }
