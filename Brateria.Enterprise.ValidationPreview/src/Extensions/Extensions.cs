/*
 * Adds a LINQ helper that splits a sequence into fixed-size batches and a registration that adds
 * ModalService as a scoped service.
 */
using Microsoft.Extensions.DependencyInjection;
using Brateria.Enterprise.ValidationPreview.Services;
using System.Collections.Generic;
using System.Linq;

namespace Brateria.Enterprise.ValidationPreview.Extensions
{
    public static class Extensions
    {
        public static IEnumerable<IEnumerable<T>> Batch<T>(this IEnumerable<T> items, int maxItems)
        {
            // Items are grouped by index divided by maxItems: with maxItems 2, a,b,c,d,e get keys
            // 0,0,1,1,2 and yield [a,b],[c,d],[e]; a zero maxItems throws once enumerated.
            return items
                .Select((item, inx) => new { item, inx })
                .GroupBy(x => x.inx / maxItems)
                .Select(g => g.Select(x => x.item));
        }
    }

    public static class ServiceCollectionExtensions
    {
        public static IServiceCollection AddBlazorModal(this IServiceCollection services)
        {
            return services.AddScoped<ModalService>();
        }
    }
}
