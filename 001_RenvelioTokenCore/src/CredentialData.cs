namespace Renvelio.Token.Core
{
    /// <summary>
    /// One value stored for a token under a key, scoped to a resource system.
    /// </summary>
    public class CredentialData
    {
        public string ResourceSystemCode { get; set; }
        public string TokenCode { get; set; }
        public string DataKey { get; set; }
        public string Data { get; set; }

        public CredentialData(string resourceSystemCode, string tokenCode, string dataKey, string data)
        {
            ResourceSystemCode = resourceSystemCode;
            TokenCode = tokenCode;
            DataKey = dataKey;
            Data = data;
        }
    }
}
