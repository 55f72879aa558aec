using System;

using App.Converters;
using App.Models;

using Microsoft.EntityFrameworkCore;

namespace App
{
	public class AppDbContext : DbContext
	{
		public DbSet<StorageItem> StorageItems { get; set; }
		
		public AppDbContext()
		{
			#if DEBUG

			try
			{
				Database.EnsureCreated();
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex.ToString());
			}
			
			#endif
		}
		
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
