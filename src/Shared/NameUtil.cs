/*
 * Drops a trailing all-digit tag after the last '#': "kit#42" gives "kit", while "#42", "kit#" and
 * "kit#4x" stay whole.
 */
namespace ArmsFair.Shared;

public static class NameUtil
{
    /// <summary>The username without a trailing "#1234" discriminator.</summary>
    public static string DisplayName(string username)
    {
        int hash = username.LastIndexOf('#');
        return hash > 0 && hash < username.Length - 1 && username[(hash + 1)..].All(char.IsDigit)
            ? username[..hash] : username;
    }
}
