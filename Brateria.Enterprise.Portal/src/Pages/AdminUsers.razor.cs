namespace Brateria.Enterprise.Portal.Pages;

// ReSharper disable once InconsistentNaming
public partial class AdminUsers : AdminUsersModel;
