// CyleTix.Vapt/Program.cs
using System.Net.NetworkInformation;
using System.Text.Json;
using CyleTix.Vapt.Core;
using CyleTix.Vapt.Evidence;
using CyleTix.Vapt.Scanning;

namespace CyleTix.Vapt;

/// <summary>
/// Three ways to prove target ownership before any scanning starts.
/// </summary>
public enum OwnershipMode { LocalLanFirstParty, HttpToken, DnsTxt }
