/*
 * Request body for creating a contact: last name and mobile phone.
 */
namespace PriviTo
{
    class ContactJson
    {
        public string lastname { get; set; }
        public string mobilephone { get; set; }
    }
}
