namespace PriviTo
{
    class ObreNix
    {
        public string lastname { get; set; }
        public string mobilephone { get; set; }
    }
}
