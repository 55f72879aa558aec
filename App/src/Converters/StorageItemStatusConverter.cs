using App.Enums;

using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace App.Converters
{
    /// <summary>
    /// Stores a StorageItemStatus by its name.
    /// </summary>
    public class StorageItemStatusConverter : EnumToStringConverter<StorageItemStatus>
    {
    }
}
