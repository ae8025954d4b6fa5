/*
 * Exposes a mail address's display name, address and user to scripts.
 */
using System;
using Brateria.Enterprise.Common.Interfaces;

namespace Brateria.Enterprise.Scripting.Objects
{
    public class SCMailAddress
    {
        internal IMailAddress IAddress { get; set; }
        /// <summary>
        /// The as cast leaves IAddress null for any other object, and every property then throws.
        /// </summary>
        public SCMailAddress(Object o)
        {
            IAddress = o as IMailAddress;
        }
        public String DisplayName { get { return IAddress.DisplayName; } }
        public String Address { get { return IAddress.Address; } }
        public String User { get { return IAddress.User; } }
    }
}
