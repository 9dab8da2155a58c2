using System.Text.Json;

namespace AmeisenBotX.Licensing;

/// <summary>
/// The service's wire format: camelCase names, read without regard to case.
/// </summary>
public static class ApiInfo
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
}
