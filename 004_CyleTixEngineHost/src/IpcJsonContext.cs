using System.Text.Json.Serialization;

namespace CyleTixEngineHost;

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true)]
[JsonSerializable(typeof(IpcRequest))]
[JsonSerializable(typeof(IpcResponse))]
internal partial class IpcJsonContext : JsonSerializerContext
{
}
