/*
 * Plain data holder pairing a group name with its user names; UserNames is null until assigned.
 */
using System.Collections.Generic;

namespace MissingUserPermissions.Entities
{
    public class Group
    {
        public string Name;
        public List<string> UserNames;
    }
}
