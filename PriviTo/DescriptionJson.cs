/*
 * Request body for updating only a contact's Description field.
 */
namespace PriviTo
{
    class DescriptionJson
    {
        public string Description { get; set; }
    }
}
