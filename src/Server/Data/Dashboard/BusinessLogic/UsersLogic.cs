/*
 * Keeps the users in an XML file, App_Data/Users.xml under the application folder, whose root
 * element is Users. Each change reads the whole list, edits it and writes the whole file back
 * under one lock, so concurrent changes in this process do not lose each other's edits. A missing
 * file reads as an empty list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using SelraNia.Shared.Web.Common.Entities.Admin;
using SelraNia.Shared.Web.Common.Entities.Enums;

namespace SelraNia.Server.Data.Dashboard.BusinessLogic
{
    public static class UsersLogic
    {
        private static readonly object Sync = new object();
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(List<User>), new XmlRootAttribute("Users"));
        private static readonly string UsersFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Data", "Users.xml");

        /// <summary>
        /// Stores the user in the user store, with the next free PrincipalID when it is -1.
        /// </summary>
        public static User CreateUserOrGroup(User user)
        {
            // GetUsers takes the same lock, and a lock is reentrant on one thread, so this nesting
            // does not block.
            lock (Sync)
            {
                List<User> users = GetUsers();
                if (user.PrincipalID == -1)
                {
                    // The new ID is one above the highest stored ID: with no users it is 1, and
                    // with IDs 3 and 7 it is 8.
                    user.PrincipalID = users.Select(u => u.PrincipalID).DefaultIfEmpty(0).Max() + 1;
                }
                // Dropping any entry with this ID first turns the add into either an insert or a
                // replace.
                users.RemoveAll(u => u.PrincipalID == user.PrincipalID);
                users.Add(user);
                SaveUsers(users);
                return user;
            }
        }

        /// <summary>
        /// Records the user's role as the stored user's role, or takes it away.
        /// </summary>
        public static void AssignUserToRole(User user, bool assign)
        {
            lock (Sync)
            {
                List<User> users = GetUsers();
                User stored = users.FirstOrDefault(u => u.PrincipalID == user.PrincipalID);
                if (stored != null)
                {
                    // An unknown PrincipalID changes nothing, and taking a role away stores the
                    // text None, not null.
                    stored.Role = assign ? user.Role : UserRoleEnum.None.ToString();
                    SaveUsers(users);
                }
            }
        }

        internal static List<User> GetUsers()
        {
            lock (Sync)
            {
                if (!File.Exists(UsersFile))
                {
                    return new List<User>();
                }
                using (FileStream stream = File.OpenRead(UsersFile))
                {
                    return (List<User>)Serializer.Deserialize(stream);
                }
            }
        }

        private static void SaveUsers(List<User> users)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(UsersFile));
            using (FileStream stream = File.Create(UsersFile))
            {
                Serializer.Serialize(stream, users);
            }
        }
    }
}
