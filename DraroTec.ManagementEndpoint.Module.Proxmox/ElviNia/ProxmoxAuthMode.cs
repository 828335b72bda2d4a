namespace ElviNia;

/// <summary>
/// How a client authenticates: with an API token header on every call, or with a ticket from a
/// user and password login.
/// </summary>
public enum ProxmoxAuthMode
{
    ApiToken,
    UsernamePassword
}
