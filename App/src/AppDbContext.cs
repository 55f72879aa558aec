/*
 * EF Core SQLite context exposing StorageItem rows kept in appdata.db in the data folder.
 */
using System.IO;

using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

using App.Interfaces;
using App.Models;

namespace App;

public partial class AppDbContext : DbContext
{
	private readonly IUpdaterPathService _pathService;

	public DbSet<StorageItem> StorageItems => Set<StorageItem>();

	public AppDbContext(IUpdaterPathService pathService)
	{
		_pathService = pathService;

		// EnsureCreated configures the context through OnConfiguring, which reads _pathService, so
		// the field must be set first; an SQLite failure here is swallowed.
		try
		{
			Database.EnsureCreated();
		}
		catch (SqliteException)
		{
		}
	}

	protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
	{
		var dbPath = Path.Combine(_pathService.DataFolderPath, "appdata.db");

		optionsBuilder.UseSqlite($"Data Source={dbPath}");
	}
}
