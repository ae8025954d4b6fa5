/*
 * Declares DeletedDto, a model type with no members.
 */
namespace Brateria.Enterprise.Sharepoint.Models;

public class DeletedDto
{
}
