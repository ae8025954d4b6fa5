/*
 * Holds short-lived, single-use download tokens that tie a user to an inventory select query, its
 * connection string and its parameters. Create checks the query, issues a random token and stores
 * the ticket for five minutes; Take later hands it back once, to the same user. The dictionary is
 * shared state guarded by one lock, and expired entries are pruned whenever a new ticket is
 * created.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Security.Cryptography;
using Brateria.Enterprise.Portal.Data.Inventory;

namespace Brateria.Enterprise.Portal.Services
{
    public sealed class InventoryQueryExportTickets
    {
        private readonly TimeProvider time;
        private readonly Dictionary<string, Ticket> tickets = [];
        private readonly object mutex = new();

        public InventoryQueryExportTickets(TimeProvider? clock = null) => time = clock ?? TimeProvider.System;

        /// <summary>
        /// Builds the key a ticket is bound to, from the issuer and value of the NameIdentifier
        /// claim, e.g. "issuerA:42". Without that claim it uses the identity name. An
        /// unauthenticated user, or a null name, raises UnauthorizedAccessException.
        /// </summary>
        public static string UserKey(ClaimsPrincipal user)
        {
            if (user.Identity?.IsAuthenticated != true) throw new UnauthorizedAccessException();
            var subject = user.FindFirst(ClaimTypes.NameIdentifier);
            return subject is null ? user.Identity.Name ?? throw new UnauthorizedAccessException()
                : $"{subject.Issuer}:{subject.Value}";
        }

        public string Create(ClaimsPrincipal user, string connectionString, string query,
            IReadOnlyCollection<InventoryQueryParameterValue> parameters)
        {
            var userKey = UserKey(user);
            // The prepared result is discarded. The call is made before a token exists, so if it
            // throws, no ticket is stored.
            _ = InventoryQuerySqlHelper.PrepareSelectQueryForExecution(query);
            // 32 random bytes give a 64-character hex token.
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            lock (mutex)
            {
                foreach (var stale in tickets.Where(p => p.Value.ExpiresUtc <= time.GetUtcNow()).Select(p => p.Key).ToArray())
                    tickets.Remove(stale);
                // Counted after pruning, so at most 64 unexpired tickets exist at once; a 65th
                // Create throws until one is taken or expires.
                if (tickets.Count >= 64)
                    throw new InvalidOperationException("Too many pending exports; retry after an existing download starts.");
                tickets[token] = new(
                    userKey, connectionString, query, parameters?.ToArray() ?? [], time.GetUtcNow().AddMinutes(5));
            }
            return token;
        }

        public Ticket? Take(string token, ClaimsPrincipal user)
        {
            var userKey = UserKey(user);
            lock (mutex)
            {
                // A token held by another user returns null and leaves the ticket in place. A
                // matching token is removed even if it has expired, so each token works at most
                // once.
                if (!tickets.TryGetValue(token, out var ticket) || ticket.User != userKey) return null;
                tickets.Remove(token);
                return ticket.ExpiresUtc > time.GetUtcNow() ? ticket : null;
            }
        }

        public sealed record Ticket(string User, string ConnectionString, string Query,
            IReadOnlyCollection<InventoryQueryParameterValue> Parameters, DateTimeOffset ExpiresUtc);
    }
}
