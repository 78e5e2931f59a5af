/*
 * Maps installed server role names to exclusion candidates. Each candidate is marked
 * review-required and carries either a path or a note asking for the configured directories.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyleTix.EnterpriseAgent;
public sealed record RoleExclusion(string Role, string Path, string Process, string Mode);
public static class ServerRoles
{
    public static RoleExclusion[] Candidates(IEnumerable<string> installedRoles)
    {
        // Duplicates are removed case-insensitively, keeping the first spelling, but the switch
        // matches names exactly, so "web-server" or any unknown role yields no entry.
        return installedRoles.Distinct(StringComparer.OrdinalIgnoreCase).SelectMany<string, RoleExclusion>(role => role switch
        {
            "Web-Server" => [new RoleExclusion(role, @"%SystemRoot%\System32\inetsrv", "w3wp.exe", "review-required")],
            "SQLServer" => [new RoleExclusion(role, "Configured SQL data/log/backup directories required", "sqlservr.exe", "review-required")],
            "AD-Domain-Services" => [new RoleExclusion(role, "Configured NTDS database/log and SYSVOL directories required", "lsass.exe", "review-required")],
            "Hyper-V" => [new RoleExclusion(role, "Configured VM/VHD/checkpoint directories required", "vmms.exe", "review-required")],
            "Print-Server" => [new RoleExclusion(role, @"%SystemRoot%\System32\spool\PRINTERS", "spoolsv.exe", "review-required")],
            "FS-FileServer" => [new RoleExclusion(role, "Configured shares require explicit scope; no blanket share exclusion", "", "review-required")],
            _ => [],
        }).ToArray();
    }
}
