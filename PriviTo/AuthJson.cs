namespace PriviTo
{
    /// <summary>
    /// The property names match the JSON keys of the token response, so Json.NET fills them
    /// directly.
    /// </summary>
    class AuthJson
    {
        public string access_token { get; set; }
        public string refresh_token { get; set; }
        public string instance_url { get; set; }

        /// <summary>
        /// Empties the values on this same instance, so every holder of the reference sees them
        /// cleared.
        /// </summary>
        public void ClearAuth()
        {
            access_token = "";
            refresh_token = "";
            instance_url = "";
        }
    }
}
