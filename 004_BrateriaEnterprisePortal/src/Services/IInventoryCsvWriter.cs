namespace Brateria.Enterprise.Portal.Services
{
    public interface IInventoryCsvWriter
    {
    }
}
