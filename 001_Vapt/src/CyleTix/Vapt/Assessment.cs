/*
 * Defines severity and verification levels, plus a preset that builds a source-code assessment. It
 * scans a fixed list of repository folders, chosen by edition, and merges their findings and
 * limitation notes into one result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace CyleTix.Vapt;
public enum Severity { Informational, Low, Medium, High, Critical }
public enum Verification { Live, StaticAnalysis, LocalSource, ManualReviewRequired }
public static class SourcePresets {
 /// <summary>
 /// Each finding's File gets its folder's relative path as a prefix, so findings from different
 /// roots can be told apart. Null files stay null. Distinct drops limitation notes that repeat
 /// across scans.
 /// </summary>
 public static Assessment Repository(string root,bool enterprise){var roots=enterprise?new[]{"src/CyleTix.EnterpriseAgent","tools/enterprise-edr-slice","tools/enterprise","website/cyletix-native/api","website/cyletix-native/enterprise-console"}:new[]{"src","installer","service","engine-host","gui/CyleTixModernUI"};var findings=new List<Finding>();var limits=new List<string>{"Read-only heuristic source scan of actual repository paths. Candidates require manual data-flow validation. Not proof of absence of vulnerabilities. Native driver sources are under src/drivers; native/ does not exist."};foreach(var rel in roots){var r=SourceScanner.Folder(System.IO.Path.Combine(root,rel),default);findings.AddRange(r.Findings.Select(f=>f with{File=f.File is null?null:rel+"/"+f.File}));limits.AddRange(r.Limitations);}return new Assessment("Source Code",enterprise?"Enterprise Edition Source Audit":"Total Security Source Audit",DateTimeOffset.UtcNow,findings.ToArray(),limits.Distinct().ToArray());}
}
