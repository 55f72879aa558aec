/*
 * When EF Core builds the model, StorageItem's Type and Status are mapped through their converter
 * classes, so both are stored in converted form.
 */
using System;

using App.Converters;
using App.Models;

using Microsoft.EntityFrameworkCore;

namespace App
{
	public partial class AppDbContext : DbContext
	{
		protected override void OnModelCreating(ModelBuilder modelBuilder)
		{
			modelBuilder.Entity<StorageItem>(e =>
			{
				e.Property(p => p.Type)
					.HasConversion(new StorageItemTypeConverter());
				
				e.Property(p => p.Status)
					.HasConversion(new StorageItemStatusConverter());
			});
		}
	}
}
