/*
 * Kinds of stored monitoring item; None is the default value.
 */
namespace App.Enums 
{
    public enum StorageItemType
    {
        None,
        Diagnostic,
        Network,
        Request,
        PerformanceMetric,
        SystemResources,
        ProcessResources
    }
}
