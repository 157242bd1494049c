/*
 * Small data objects: an error's text, a sign-in user name, an email address, and PrincipalItem,
 * which EntityBaseCache keeps until its inherited Expiry.
 */
namespace SelraNia.Shared.Web.Common.Entities
{
    public class Error
    {
        public string FullException { get; set; }
        public string ErrorMsg { get; set; }
    }

    public class User
    {
        public string Username { get; set; }
    }

    public class EmailItem
    {
        /// <summary>
        /// XmlSerializer needs this parameterless constructor to read the stored Emails.
        /// </summary>
        public EmailItem()
        {
        }

        public EmailItem(string email)
        {
            this.Email = email;
        }

        public string Email { get; set; }
    }

    public class PrincipalItem : EntityBase
    {
        public long PrincipalID { get; set; }
        public string PrincipalName { get; set; }
        public string Lang { get; set; }
        public string Role { get; set; }
    }
}
