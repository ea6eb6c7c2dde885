namespace PriviTo
{
    /// <summary>
    /// The property names match the lowercase JSON field names as written, so a name-based
    /// deserializer can fill them.
    /// </summary>
    class RefreshTokenJson
    {
        public string access_token { get; set; }
        public string instance_url { get; set; }
    }
}
