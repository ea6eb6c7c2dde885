using System;

namespace dalronix
{
    public class CertificateInfo
    {
        public string Alias { get; set; }
        public string Subject { get; set; }
        /// <summary>
        /// Plain data holder; nothing here checks that Init comes before End.
        /// </summary>
        public DateTime Init { get; set; }
        public DateTime End { get; set; }
        public string Thumbprint { get; set; }
    }
}
