using App.Enums;

using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace App.Converters
{
    /// <summary>
    /// Stores a StorageItemType by its name.
    /// </summary>
    public class StorageItemTypeConverter : EnumToStringConverter<StorageItemType>
    {
    }
}
