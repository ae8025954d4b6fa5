/*
 * Declares IApiService, an interface with no members to implement.
 */
namespace Brateria.Enterprise.Portal.Services;

public interface IApiService
{
}
