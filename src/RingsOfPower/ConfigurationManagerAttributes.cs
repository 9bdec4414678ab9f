namespace RingsOfPower
{
    /// <summary>
    /// Tags a setting's description. An admin-only setting takes the server's value.
    /// </summary>
    internal sealed class ConfigurationManagerAttributes
    {
        public bool? IsAdminOnly;
    }
}
