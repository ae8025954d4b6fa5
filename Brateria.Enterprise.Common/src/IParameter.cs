/*
 * A parameter with a key, a class-typed value and a RestSharp ParameterType.
 */
using RestSharp;

namespace Brateria.Enterprise.Common;

public interface IParameter<T> where T : class
{
    string Key { get; }

    T Value { get; }

    ParameterType ParameterType { get; }
}
