namespace Rallavik.Windows.Services;

/// <summary>
/// The sign-in token, kept with the other secrets so that the program starts signed in.
/// </summary>
public static class TokenStorage
{
    private const string Account = "Rallavik.AuthToken";

    public static void SaveToken(string token) => SecretStore.Write(token, Account);

    public static string? LoadToken() => SecretStore.Read(Account);

    public static void ClearToken() => SecretStore.Delete(Account);
}
