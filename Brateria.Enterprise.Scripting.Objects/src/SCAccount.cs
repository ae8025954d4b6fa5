/*
 * Gives scripts read-only access to a wrapped account; the internal Account field must be set
 * before any property is read.
 */
using Brateria.Enterprise.Common.Interfaces;
using System;

namespace Brateria.Enterprise.Scripting.Objects
{
    public class SCAccount
    {
        internal IAccount Account;

        public string Name => Account.Name;

        public Guid Id => Account.Id;

        public string Description => Account.Description;

        public string HostName => Account.HostName;
    }
}
