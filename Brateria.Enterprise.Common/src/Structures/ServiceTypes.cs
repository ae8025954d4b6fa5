namespace Brateria.Enterprise.Common.Structures
{
    /// <summary>
    /// Kind of service a Services row stands for. The process (core) service is also named
    /// ProcessService, Importer, Service and General; the classbuilder service Classbuilder,
    /// ClassbuilderService, ClassBuilder and BertTrainer. Unknown is passed where the type does not
    /// matter (the designer).
    /// </summary>
    public enum ServiceTypes
    {
        Unknown = -1,
        Process = 0,
        Monitor = 1,
        Classifier = 2,
        TransferService = 3
    }
}
