namespace Renvelio.Token.ResourceSystem
{
    /// <summary>
    /// How CredentialStore.AlterCredential changes the cache; ADD also replaces an entry.
    /// </summary>
    enum AlterCredentialMode
    {
        ADD,
        REMOVE
    }
}
