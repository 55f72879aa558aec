/*
 * Generic base for the workers that upload queued storage items of one StorageItemType. Each tick
 * loads a batch of New items, deserializes their JSON into TData and passes the batch to the send
 * delegate supplied by the derived class. It then marks the batch Sended or Failed according to
 * the outcome.
 */
using App.Enums;
using App.Extensions;
using App.Models;
using Autofac;
using Awesome.Worker.Base;
using Serilog;

namespace App.Workers;

public class SendingDataWorker<TData> : BaseWorker where TData : class
{
    /// <summary>
    /// Because this field is static in a generic class, there is one value per closed TData type,
    /// shared by all of its instances.
    /// </summary>
    private static Guid _deviceGuid;
    private readonly StorageItemType _itemType;
    private readonly Action<(string, string, TData[])> _sendingFunc;

    public override void Elapsed()
    {
        try
        {
            using (var dbContext = AppContext.Container.Resolve<AppDbContext>()!)
            {
                // Takes at most 100 of the newest New items of this worker's type, so older items
                // wait for later ticks.
                var items = dbContext.StorageItems
                    .OrderByDescending(item => item.CreatedAt)
                    .Where(item => item.Status == StorageItemStatus.New) // берем только новые записи
                    .Where(item => item.Type == _itemType) // только тип в воркере
                    .Take(100) // берем порцию в 100 записей
                    .ToList();

                if (items.Any())
                {
                    try
                    {
                        // The derived delegates block with Wait(), so a failure arrives as an
                        // AggregateException, and the filters below check the inner message. A
                        // message containing 500 marks the batch Failed so it is not resent. Any
                        // other error is logged and leaves the batch New, so the next tick retries
                        // it.
                        _sendingFunc((_deviceGuid.ToString(), "<monitoring-password>", items.Select(item => item.JsonData.FromJson<TData>()).ToArray()));
                    }
                    catch (Exception ex) when ((ex.InnerException?.Message ?? ex.Message).Contains("500"))
                    {
                        // если ошибка 500, то помечаем записи как ошибка обработки
                        foreach (var item in items)
                        {
                            item.Status = StorageItemStatus.Failed;
                        }
                        dbContext.SaveChanges();
                        return;
                    }
                    catch (Exception ex)
                    {
                        base.Logger.Information(ex.InnerException?.Message ?? ex.Message);
                        return;
                    }

                    foreach (var item in items)
                    {
                        item.Status = StorageItemStatus.Sended;
                    }
                    dbContext.SaveChanges();
                }
            }
        }
        catch (Exception ex)
        {
            base.Logger.Error(ex, ex.Message);
        }
    }
}
