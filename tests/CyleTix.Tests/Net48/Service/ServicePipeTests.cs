extern alias service;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using service::BrinoZo;
using CyleTix.Adapter;

namespace CyleTix.Tests.Net48.Service;

/// <summary>
/// The service's pipe server reading frames from a connected client, and the service's dispatch
/// answering through it. Mono cannot build the Windows listener (message mode, pipe ACL), so the
/// server object is made without its constructor and handed an accepted byte-mode pipe; from the
/// first read on, the service's own code runs.
/// </summary>
public class ServicePipeTests : IDisposable
{
    private const BindingFlags Any = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance;
    private readonly string name = "brinozo-test-" + Guid.NewGuid().ToString("N");
    private readonly NamedPipeServerStream serverPipe;
    private readonly NamedPipeClientStream client;
    private readonly CSIpcServer server;
    private readonly BlockingCollection<string> messages = new BlockingCollection<string>();

    public ServicePipeTests()
    {
        serverPipe = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        client = new NamedPipeClientStream(".", name, PipeDirection.InOut);
        var accept = serverPipe.WaitForConnectionAsync();
        client.Connect(5000);
        accept.Wait(5000);

        server = (CSIpcServer)FormatterServices.GetUninitializedObject(typeof(CSIpcServer));
        typeof(CSIpcServer).GetField("mWriteGate", Any)!.SetValue(server, new object());
        server.Running = false; // no Windows listener to recreate
        server.Message += (s, e) => messages.Add(Encoding.UTF8.GetString(e.data, 0, e.bytes));
    }

    public void Dispose()
    {
        client.Dispose();
        serverPipe.Dispose();
        typeof(service::BrinoZo.BrinoZo).GetField("mPipeServer", Any)!.SetValue(null, null);
        typeof(service::BrinoZo.BrinoZo).GetField("mLocalPipe", Any)!.SetValue(null, null);
        typeof(service::BrinoZo.BrinoZo).GetField("bPipeConnected", Any)!.SetValue(null, false);
    }

    private void StartReading()
    {
        var pd = new IpcPipeData { pipe = serverPipe, state = new MemoryStream(), data = new byte[CSIpcServer.SERVER_IN_BUFFER_SIZE] };
        typeof(CSIpcServer).GetMethod("BeginRead", Any)!.Invoke(server, new object[] { pd });
    }

    private void Send(string text) => Send(Encoding.UTF8.GetBytes(text));

    private void Send(byte[] bytes) { client.Write(bytes, 0, bytes.Length); client.Flush(); }

    private bool ServerDropped()
    {
        // A dropped client reads end of stream.
        var buffer = new byte[16];
        var read = client.ReadAsync(buffer, 0, buffer.Length);
        return read.Wait(5000) && read.Result == 0;
    }

    [Fact]
    public void FramesEndAtNewlineAndMayArriveSplitOrTogether()
    {
        StartReading();
        Send("GU");
        Thread.Sleep(100);
        Send("ST\r\nACKN\nGSCH");
        Assert.True(messages.TryTake(out var first, 5000));
        Assert.Equal("GUST", first);
        Assert.True(messages.TryTake(out var second, 5000));
        Assert.Equal("ACKN", second);
        // The unterminated rest waits for its newline.
        Assert.False(messages.TryTake(out _, 300));
        Send("\n");
        Assert.True(messages.TryTake(out var third, 5000));
        Assert.Equal("GSCH", third);
    }

    [Theory]
    [InlineData("AB\n")]                 // shorter than a verb
    [InlineData("gust\n")]               // verbs are four upper-case letters
    [InlineData("GU\0T\n")]              // NUL inside a frame
    public void MalformedFrameDropsTheClient(string frame)
    {
        StartReading();
        Send(frame);
        Assert.True(ServerDropped());
        Assert.Empty(messages);
    }

    [Fact]
    public void OversizeFrameDropsTheClient()
    {
        StartReading();
        Send(new string('A', CSIpcServer.SERVER_IN_BUFFER_SIZE + 1));
        Assert.True(ServerDropped());
        Assert.Empty(messages);
    }

    [Fact]
    public void InvalidUtf8FrameDropsTheClient()
    {
        StartReading();
        Send(new byte[] { (byte)'G', (byte)'U', 0xC3, 0x28, (byte)'\n' });
        Assert.True(ServerDropped());
        Assert.Empty(messages);
    }

    [Fact]
    public void StatusQueryIsAnsweredWithAnEventTheGuiParses()
    {
        // Wire the server to the service's own message handler, as createPipeServer does.
        var handler = typeof(service::BrinoZo.BrinoZo).GetMethod("mPipeServer_Message", Any)!;
        server.Message += (CSIpcServer.IpcOnMessageEventHaldler)Delegate.CreateDelegate(typeof(CSIpcServer.IpcOnMessageEventHaldler), handler);
        typeof(service::BrinoZo.BrinoZo).GetField("mPipeServer", Any)!.SetValue(null, server);
        typeof(service::BrinoZo.BrinoZo).GetField("bPipeConnected", Any)!.SetValue(null, true);
        StartReading();

        Send("GUST\n");
        var buffer = new byte[4096];
        var read = client.ReadAsync(buffer, 0, buffer.Length);
        Assert.True(read.Wait(5000), "no answer from the service");
        string evt = Encoding.UTF8.GetString(buffer, 0, read.Result);

        const string prefix = "evtUpdateInfo|";
        Assert.StartsWith(prefix, evt);
        string payload = evt.Substring(prefix.Length);
        Assert.Equal(10, payload.Split('¤').Length);
        Assert.DoesNotContain("Â", payload);
        var snap = PavUpdateStatusClient.ParsePayload(payload)!;
        Assert.Equal("update.status.idle", snap.StatusKey);
        Assert.Equal("update.sched.idle", snap.ScheduleKey);
        Assert.Equal("cyletix-pav", snap.DefinitionSource);
        Assert.NotNull(snap.IntervalMinutes);
        Assert.NotNull(snap.ScheduledEnabled);
        Assert.NotNull(snap.FirstPartyFreshness);
    }
}
