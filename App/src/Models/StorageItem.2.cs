using System;
using System.ComponentModel.DataAnnotations;
using App.Enums;

namespace App.Models
{
    /// <summary>
    /// Generic stored entity whose payload is serialized JSON; Type says how to read JsonData.
    /// </summary>
    public class StorageItem
    {
        [Key]
        public Guid Id { get; set; } = Guid.NewGuid();

        /// <summary>
        /// Defaults to an empty JSON object, so a new item can be parsed without a null check.
        /// </summary>
        public string JsonData { get; set; } = "{ }";

        /// <summary>
        /// Статус сущности.
        /// </summary>
        public StorageItemStatus Status { get; set; }

        /// <summary>
        /// Тип сущности.
        /// </summary>
        public StorageItemType Type { get; set; }

        /// <summary>
        /// Дата создания сущности.
        /// </summary>
        public DateTime CreatedAt { get; set; }
    }
}
