using System.Text.Json.Serialization;

namespace ValviRex.FreeRDPKit;

[JsonSourceGenerationOptions(
    AllowTrailingCommas = true,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    GenerationMode = JsonSourceGenerationMode.Metadata,
    PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
    UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
    UseStringEnumConverter = false,
    WriteIndented = false)]

[JsonSerializable(typeof(IFreeRDPKitConnectOptions))]
internal sealed partial class JsonConnectOptions : JsonSerializerContext;
