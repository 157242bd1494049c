/*
 * The user record that UsersLogic stores in its XML file, where Role holds a UserRoleEnum name as
 * text and is set to None when a role is taken away.
 */
using System.Collections.Generic;
using SelraNia.Shared.Web.Common.Entities.Enums;

namespace SelraNia.Shared.Web.Common.Entities.Admin
{
    public class User
    {
        public long PrincipalID { get; set; }
        public string DisplayName { get; set; }
        public List<EmailItem> Emails { get; set; }
        public string LoginName { get; set; }
        public string UserName { get; set; }
        public string JobTitle { get; set; }
        public bool IsNT { get; set; }
        public bool IsDisabled { get; set; }
        public bool IsExternal { get; set; }
        public ClientType ClientType { get; set; }
        public UserType Type { get; set; }
        public string Role { get; set; }
    }
}
