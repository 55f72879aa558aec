/*
 * Every five minutes, deletes ProcessResources storage rows older than the configured retention.
 * The retention is read on each run from ProcessResourceCollectConifg.StorageTime, in hours. The
 * worker starts itself in its constructor and resolves a fresh database context for each run,
 * disposing it afterwards.
 */
using System;
using System.Linq;
using App.Extensions;
using Awesome.Worker.Base;
using Autofac;
using Serilog;

namespace App.Workers.ProcessMetrics
{
    public sealed class ProcessResourceDropDataWorker : BaseWorker
    {
        private readonly Interfaces.IRemoteConfigurationService _configurationService;

        public ProcessResourceDropDataWorker(Interfaces.IRemoteConfigurationService configurationService, ILogger logger)
            : base(nameof(ProcessResourceDropDataWorker), TimeSpan.FromMinutes(5), logger)
        {
            _configurationService = configurationService;
            Start();
        }

        public override void Elapsed()
        {
            try
            {
                using var dbContext = AppContext.Container.Resolve<AppDbContext>();
                var hours = _configurationService.Get().ProcessResourceCollectConifg.StorageTime;
                // A retention of zero or less disables deletion.
                if (hours <= 0)
                {
                    return;
                }

                // Uses local time, as every record's CreatedAt does; only ProcessResources rows are
                // matched here.
                var createTimeToDelete = DateTime.Now - hours.Hours();
                var storageItems = dbContext.StorageItems
                    .Where(item => item.Type == Enums.StorageItemType.ProcessResources && item.CreatedAt < createTimeToDelete);

                // Count runs as a separate query before the removal. A count of zero skips
                // RemoveRange and SaveChanges.
                var itemsCount = storageItems.Count();
                if (itemsCount <= 0)
                {
                    return;
                }

                dbContext.RemoveRange(storageItems);
                Logger.Information("Drop {Count} ProcessResourceItem storage items", itemsCount);
                dbContext.SaveChanges();
            }
            catch (Exception ex)
            {
                // Exceptions are logged and not rethrown.
                Logger.Error(ex, ex.Message);
            }
        }
    }
}
