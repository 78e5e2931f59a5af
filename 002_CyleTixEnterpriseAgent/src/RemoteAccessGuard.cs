/*
 * Records describing remote login failures, the address blocks they produce, and office-hours
 * schedules.
 */
namespace CyleTix.EnterpriseAgent;

public sealed record RemoteLoginFailure(long RecordId, DateTimeOffset Utc, string Address, int LogonType = 10);
public sealed record RemoteBlock(string Address, int Failures, DateTimeOffset Until);

public sealed record OfficeSchedule(string TimeZone, int[] Days, int StartMinute, int EndMinute);
