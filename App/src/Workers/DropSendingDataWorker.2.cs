/*
 * Purges storage items so the table does not keep growing with rows the sending workers have
 * finished. Every five minutes it resolves a fresh context from the shared container and builds a
 * delete query from the remote StorageTime setting. It then removes and saves the matches in one
 * SaveChanges call. Any failure is logged, and the next tick tries again.
 */
using Serilog;
using Microsoft.EntityFrameworkCore;
using Autofac;
using Awesome.Worker.Base;
using App.Interfaces;
using App.Enums;

namespace App.Workers;

public sealed class DropSendingDataWorker : BaseWorker
{
    private readonly IRemoteConfigurationService _configurationService;

    public DropSendingDataWorker(IRemoteConfigurationService configurationService, ILogger logger)
        : base(nameof(DropSendingDataWorker), TimeSpan.FromMinutes(5), logger)
    {
        _configurationService = configurationService;
        Start();
    }

    public override void Elapsed()
    {
        try
        {
            using var dbContext = AppContext.Container.Resolve<AppDbContext>()!;

            // StorageTime is read on every tick, so a remote change takes effect at the next run.
            var configStorageTime = _configurationService.Get().StorageTime;

            // Если хранить данные не нужно - удаляем только обработанные (статусы: Отправлено или Ошибка обработки)
            IQueryable<Models.StorageItem> storageItemsToDelete;
            if (configStorageTime > 0)
            {
                var storageTime = TimeSpan.FromMinutes(configStorageTime); // время хранения записей (минуты)
                // With a retention window, age alone is enough, so a New row older than the cutoff
                // is dropped unsent too. Example: StorageTime 60 at 12:00 gives a cutoff of 11:00.
                var createTimeToDelete = DateTime.Now - storageTime;
                storageItemsToDelete = dbContext.StorageItems.Where(item => item.Status == StorageItemStatus.Sended ||
                                                                    item.Status == StorageItemStatus.Failed ||
                                                                    item.CreatedAt < createTimeToDelete);
            }
            else
            {
                storageItemsToDelete = dbContext.StorageItems.Where(item => item.Status == StorageItemStatus.Sended ||
                                                                    item.Status == StorageItemStatus.Failed);
            }
            
            // Count runs the query once in SQL, and RemoveRange then enumerates it again to load
            // and track the rows it deletes.
            var countItemsToDelete = storageItemsToDelete.Count();
            if (countItemsToDelete > 0)
            {
                dbContext.RemoveRange(storageItemsToDelete);
                base.Logger.Information("Drop {Count} storage items", countItemsToDelete);
                dbContext.SaveChanges();
            }
        }
        catch (Exception ex)
        {
            base.Logger.Error(ex, ex.Message);
        }
    }
}
