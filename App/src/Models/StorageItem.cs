using System;
using System.ComponentModel.DataAnnotations;

using App.Enums;

namespace App.Models
{
    // Сущность, представляющая запись в базе данных
    public class StorageItem
    {
        // Уникальный идентификатор записи
        [Key]
        public Guid Id { get; set; } = Guid.NewGuid();

        // Время создания записи
        public DateTime CreatedAt { get; set; }

        // Статус записи
        public StorageItemStatus Status { get; set; }

        // Тип записи
        public StorageItemType Type { get; set; }

        // JSON-данные, содержащие детали записи
        public string JsonData { get; set; } = "{ }";
    }
}
