/*
 * Sealed positional records that carry settings and status values for the UI engine: protection
 * modules, quarantined items, definition and update status, chat messages, scan schedules and
 * exclusions. They have no methods of their own, so each compares by value.
 */
using CyleTix.ModernUI.Services;
using CyleTix.Telemetry;
using System;
using System.Buffers;
using System.IO.Compression;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CyleTix.ModernUI.Engine
{
    public sealed record ProtectionModule(
        string Id,
        string Name,
        string Description,
        bool   Enabled,
        bool   IsAi);

    public sealed record QuarantineItem(
        string      ThreatName,
        string      FileName,
        string      SizeText,
        DateTime    QuarantinedOn,
        DetectionSource Source);

    public sealed record DefinitionInfo(
        string  Version,
        DateTime   Released,
        long    SignatureCount,
        bool    UpToDate);

    /// <summary>
    /// LastUpdate and LastSucceeded are nullable, so a status can be built with neither value set.
    /// </summary>
    public sealed record UpdateStatusInfo(
        string    StatusKey,
        string    BaseVersion,
        DateTime? LastUpdate,
        bool?     LastSucceeded);

    public sealed record ChatMessage(
        string Text,
        bool   FromUser);

    /// <summary>
    /// Days is an array, so record equality compares its reference rather than its contents, and
    /// the array stays mutable after construction.
    /// </summary>
    public sealed record ScheduleConfig(
        bool      Enabled,
        TimeOnly  Time,
        bool[]    Days,
        ScanKind  ScanType);

    public sealed record ExclusionItem(
        string        Path,
        ExclusionKind Kind);
}
