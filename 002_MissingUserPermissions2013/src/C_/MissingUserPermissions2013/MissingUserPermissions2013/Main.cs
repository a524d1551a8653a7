using System.Collections.Generic;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using MissingUserPermissions.Entities;

namespace MissingUserPermissions
{
    public class Permissions
    {
        public List<Site> sites;

    }
}
