/*
 * Immutable record that pairs a hash string with a list of document ids and a separate integer
 * count.
 */
using Microsoft.EntityFrameworkCore;
using Brateria.Enterprise.Repository.Data;
using Brateria.Enterprise.Repository.Entities;
using Brateria.Enterprise.Repository.Helpers;
using System.Security.Cryptography;

namespace Brateria.Enterprise.Repository.Repositories;
public record ExactMatchGroup(string Hash, List<long> DocumentIds, int Count);
