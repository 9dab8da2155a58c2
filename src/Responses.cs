/*
 * Records for an error reply and a registration request.
 */
namespace AmeisenBotX.Licensing;

public sealed record ErrorResponse(string Error, string Message);

public sealed record RegisterRequest(string Login, string Password, string Email, string? TelegramUsername = null);
