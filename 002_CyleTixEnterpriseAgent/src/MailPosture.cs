/*
 * Triages a raw EML message's headers without verifying anything cryptographically. Analyze bounds
 * the input, cuts the header block at the first blank line, unfolds it and groups values by
 * case-insensitive header name. Checks on those groups add findings, and a regex over the whole
 * text counts attachment lines; the local Domain helper reads the same header dictionary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace CyleTix.EnterpriseAgent;

public sealed record MailPostureReceipt(bool AuthenticationCryptographicallyVerified, string[] Findings, int MimeAttachmentHeaders, string Scope);

public static class MailPosture
{
    public static MailPostureReceipt Analyze(string eml)
    {
        if (eml.Length > 4_194_304 || eml.Contains('\0')) throw new InvalidDataException("Mail size or binary MSG format");
        // Normalizing CRLF lets a single search for two newlines find the header/body boundary.
        eml = eml.Replace("\r\n", "\n");
        var end = eml.IndexOf("\n\n", StringComparison.Ordinal);
        if (end < 0 || end > 65_536) throw new InvalidDataException("Mail headers missing or oversized");
        // Continuation lines starting with space or tab join the previous header, so each
        // remaining line must be a complete field.
        var unfolded = Regex.Replace(eml[..end], @"\n[ \t]+", " ");
        var fields = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in unfolded.Split('\n'))
        {
            var index = line.IndexOf(':');
            if (index < 1) throw new InvalidDataException("Malformed mail header");
            var name = line[..index];
            if (!Regex.IsMatch(name, @"\A[A-Za-z0-9-]{1,80}\z")) throw new InvalidDataException("Malformed mail header name");
            // Values for a repeated header pile into one list, which is how duplicates are
            // detected below.
            if (!fields.TryGetValue(name, out var values)) fields[name] = values = [];
            values.Add(line[(index + 1)..].Trim());
        }
        var findings = new List<string>();
        foreach (var required in new[] { "From", "Reply-To", "Return-Path", "Subject" })
        {
            if (fields.TryGetValue(required, out var values) && values.Count > 1) findings.Add("duplicate-" + required.ToLowerInvariant());
        }
        if (!fields.ContainsKey("From")) findings.Add("missing-from");
        if (!fields.ContainsKey("DKIM-Signature")) findings.Add("missing-dkim-signature");
        if (!fields.ContainsKey("Authentication-Results")) findings.Add("missing-authentication-results");
        else
        {
            // Added whenever the header exists, because the message itself supplies it.
            findings.Add("authentication-results-untrusted-local-claim");
            foreach (var protocol in new[] { "spf", "dkim", "dmarc" })
            {
                // For example, "spf=softfail" adds "spf-reported-failure".
                if (fields["Authentication-Results"].Any(v => Regex.IsMatch(v, @"\b" + protocol + @"\s*=\s*(?:fail|softfail|permerror|temperror)\b", RegexOptions.IgnoreCase))) findings.Add(protocol + "-reported-failure");
            }
        }
        var from = Domain("From");
        var replyTo = Domain("Reply-To");
        if (!string.IsNullOrEmpty(from) && !string.IsNullOrEmpty(replyTo) && from != replyTo) findings.Add("reply-to-domain-mismatch");
        // Scans headers and body alike; exceeding 300 ms throws a timeout exception.
        var attachments = Regex.Matches(eml, @"(?im)^Content-Disposition:\s*attachment\b", RegexOptions.None, TimeSpan.FromMilliseconds(300)).Count;
        return new(false, findings.ToArray(), attachments, "Untrusted local EML/MBOX header triage only; no DKIM verification, trusted SPF/DMARC validation, MSG decoding or attachment malware verdict");
        string? Domain(string field)
        {
            // A missing or repeated header yields no domain, so no mismatch is reported.
            if (!fields.TryGetValue(field, out var values) || values.Count != 1) return null;
            var match = Regex.Match(values[0], @"<[^<>]*@([A-Za-z0-9.-]+)\s*>", RegexOptions.RightToLeft);
            if (!match.Success) match = Regex.Match(values[0], @"@([A-Za-z0-9.-]+)");
            return match.Success ? match.Groups[1].Value.TrimEnd('.').ToLowerInvariant() : null;
        }
    }
}
