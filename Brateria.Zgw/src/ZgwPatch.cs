using System.Linq.Expressions;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Brateria.Zgw;

public sealed class ZgwPatch<T>
{
    internal JsonObject Content { get; } = [];

    public ZgwPatch<T> Set<TValue>(Expression<Func<T, TValue>> property, TValue value)
    {
        // Only a direct member access on the lambda parameter passes, so x => x.A.B and x =>
        // x.Method() are rejected.
        if (property.Body is not MemberExpression { Member: PropertyInfo { } member } static_member
            || static_member.Expression is not ParameterExpression)
            throw new ArgumentException("Select a direct property, for example x => x.Omschrijving.", nameof(property));

        // The JSON name attribute wins over the property name, so x => x.Omschrijving without an
        // attribute writes key "omschrijving", in camel case.
        var name = member.GetCustomAttribute<JsonPropertyNameAttribute>()?.Name ?? JsonNamingPolicy.CamelCase.ConvertName(member.Name);
        // Setting the same property twice overwrites the earlier value.
        Content[name] = JsonSerializer.SerializeToNode(value, ZgwJson.Options);
        return this;
    }
}
