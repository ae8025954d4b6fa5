/*
 * Defines one asynchronous, cancellable call mapping a request to a result.
 */
namespace Brateria.Enterprise.ClassBuilderBert;

public interface IBertOptimizationProcessRunner
{
    Task<BertOptimizationProcessResult> RunAsync(BertOptimizationProcessRequest request, CancellationToken cancellationToken);
}
