/*
 * Every five minutes by the interval given to the base, deletes storage items already sent or
 * failed and, when the remote StorageTime is positive, also any item older than that many minutes
 * whatever its status.
 */
namespace App.Workers;

using Autofac;

using System;
using System.Linq;

using Awesome.Worker.Base;

using App.Enums;
using App.Interfaces;
using App.Models;

public sealed class DropSendingDataWorker : BaseWorker
{
    private readonly IRemoteConfigurationService _configurationService;

    public DropSendingDataWorker(IRemoteConfigurationService configurationService, Serilog.ILogger logger)
        : base("DropSendingDataWorker", TimeSpan.FromMinutes(5), logger)
    {
        _configurationService = configurationService;
        Start();
    }

    public override void Elapsed()
    {
        try
        {
            using var dbContext = App.AppContext.Container.Resolve<AppDbContext>();

            var storageTime = _configurationService.Get().StorageTime;
            // StorageTime 60 at 12:00 gives a cutoff of 11:00; with 0 or less the cutoff is unused
            // and only status decides.
            var createTimeToDelete = storageTime > 0 ? DateTime.Now - TimeSpan.FromMinutes(storageTime) : DateTime.MinValue;

            var itemsQuery = storageTime > 0
                ? dbContext.StorageItems.Where(item => 
                    item.Status == StorageItemStatus.Sended ||
                    item.Status == StorageItemStatus.Failed ||
                    item.CreatedAt < createTimeToDelete)
                : dbContext.StorageItems.Where(item => 
                    item.Status == StorageItemStatus.Sended ||
                    item.Status == StorageItemStatus.Failed);

            // Count runs its own query; RemoveRange then enumerates the same query, loading the
            // rows and marking them deleted until SaveChanges.
            var deletingItemsCount = itemsQuery.Count();
            if(deletingItemsCount > 0) 
            {
                dbContext.RemoveRange(itemsQuery);
                Logger.Information("Drop {Count} storage items", deletingItemsCount);
                dbContext.SaveChanges();
            }
        }
        catch (Exception ex)
        {
            Logger.Error(ex, ex.Message);
        }
    }
}
