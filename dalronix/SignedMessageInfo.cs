namespace dalronix
{
    /// <summary>
    /// Plain data holder; all three values are strings with no encoding fixed here.
    /// </summary>
    public class SignedMessageInfo
    {
        public string Message { get; set; }
        public string Signed { get; set; }
        public string CertChain { get; set; }
    }
}
