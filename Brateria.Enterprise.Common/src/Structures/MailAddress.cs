/*
 * Serializable mail address holding a display name, an address and a user value, exposed through
 * IMailAddress.
 */
using System;
using Brateria.Enterprise.Common.Interfaces;

namespace Brateria.Enterprise.Common.Structures
{
    [Serializable]
    public class MailAddress : IMailAddress
    {
        public string DisplayName { get; set; }
        public string Address { get; set; }
        public string User { get; set; }
    }
}
