/*
 * Record for one site: its URL, Guid identifier and member groups; Groups starts null.
 */
using System;
using System.Collections.Generic;

namespace MissingUserPermissions.Entities
{
    public class Site
    {
        public string Url;
        public Guid SiteId;
        public List<Group> Groups;        
    }
}
