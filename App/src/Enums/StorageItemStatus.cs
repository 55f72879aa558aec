/*
 * Lifecycle states for a stored item; new records start at New.
 */
namespace App.Enums
{
    public enum StorageItemStatus
    {
        New,
        Sended,
        Failed
    }
}
