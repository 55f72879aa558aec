using App.Interfaces;
using App.Models;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace App;

public class AppDbContext : DbContext
{
    private readonly IUpdaterPathService _pathService;

    public DbSet<StorageItem> StorageItems => Set<StorageItem>();

    /// <summary>
    /// Every resolve calls EnsureCreated, so the SQLite file and schema are created on the first
    /// use.
    /// </summary>
    public AppDbContext(IUpdaterPathService pathService)
    {
        _pathService = pathService;
        // A SqliteException is swallowed so a database failure does not stop the agent from
        // starting.
        try
        {
            this.Database.EnsureCreated();
        }
        catch (SqliteException ex)
        {
            // проглатываем, чтобы не внести крит разрушение системы, если возможна работа с базой данных
        }
    }
    
    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        // Путь к файлу базы данных SQLite
        string dbPath = Path.Combine(_pathService.DataFolderPath, "appdata.db");
        optionsBuilder.UseSqlite($"Data Source={dbPath}");
    }
}
