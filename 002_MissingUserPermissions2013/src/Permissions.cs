/*
 * Top-level container for Site records; the public sites list stays null until something assigns
 * it.
 */
using System.Collections.Generic;
using MissingUserPermissions.Entities;

namespace MissingUserPermissions
{
    public class Permissions
    {
        public List<Site> sites;

    }
}
