using System.Text.Json.Serialization;

namespace CyleTixEngineHost;

[JsonSerializable(typeof(IpcRequest))]
[JsonSerializable(typeof(IpcResponse))]
internal partial class IpcJsonContext : JsonSerializerContext
{
}
