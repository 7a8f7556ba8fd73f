/*
 * Holds a login and password pair as an immutable record.
 */
namespace ECMessenger.Core.Soap;

public sealed record ShafafiyaCredentials(string Login, string Password);
