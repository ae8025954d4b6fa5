using System;
using System.Collections.Generic;

namespace Brateria.Enterprise.Common.Structures
{
    /// <summary>
    /// Who created a batch, recorded when a user starts an import batch in the portal and read
    /// by activities that create records on that user's behalf (dossiers).
    /// </summary>
    [Serializable()]
    public class CreationInfo
    {
        public DateTime CreationDate { get; set; }
        public string CreationIdpTenantId { get; set; }
        public string CreationUsername { get; set; }
        public List<string> CreationUserGroups { get; set; }
    }
}
