/*
 * Holds website-scan options, a captured response shape, and a limiter that spaces awaited calls
 * evenly in time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json.Serialization;

namespace CyleTix.Vapt;

public sealed record WebsiteOptions(bool Consent, OwnershipMode Ownership=OwnershipMode.LocalLanFirstParty, string Token="", double RequestsPerSecond=2, int TimeoutSeconds=10);
public sealed record WebSample(int Status, Dictionary<string,string[]> Headers, string Body);
/// <summary>
/// A one-slot semaphore makes callers take turns reading and advancing next; since next starts at
/// zero, the first call never waits.
/// </summary>
public sealed class RequestLimiter(double rate):IDisposable{double requestsPerSecond=rate;readonly SemaphoreSlim gate=new(1);long next;
 /// <summary>
 /// Rate is clamped to 0.1–10 per second; at 2, each call pushes next half a second ahead.
 /// </summary>
 public async Task Wait(CancellationToken ct){await gate.WaitAsync(ct);try{var left=TimeSpan.FromSeconds((next-Stopwatch.GetTimestamp())/(double)Stopwatch.Frequency);if(left>TimeSpan.Zero)await Task.Delay(left,ct);next=Stopwatch.GetTimestamp()+(long)(Stopwatch.Frequency/Math.Clamp(requestsPerSecond,.1,10));}finally{gate.Release();}}public void Dispose()=>gate.Dispose();
}
