/*
 * Defines the four classes the agent guard can assign: a known enrolled agent, a possible agent,
 * an ordinary process, or Unknown; KnownEnrolledAgent is 0, so an unset AgentClass reads as
 * KnownEnrolledAgent, not Unknown.
 */
using System.IO.Compression;

using System.IO.Pipes;

using System.Net.Http;

using System.Net.NetworkInformation;


using System.Security.Principal;

using System.ServiceProcess;


using System.Text.Json;

using Microsoft.Win32;



using CyleTix.ModernUI.Localization;

using CyleTix.OfflineLicensing;

using CyleTix.Telemetry;

using CyleTix.Vapt;

using ZipDataVerification=CyleTix.Vapt.ZipDataVerification;

namespace CyleTix.ModernUI.Engine.AiAgentGuard;
public enum AgentClass { KnownEnrolledAgent, PossibleAgent, OrdinaryProcess, Unknown }
