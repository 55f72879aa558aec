/*
 * Exposes HTTP endpoints that accept arrays of diagnostic items or request items. Each item is
 * stamped with a fresh id and this terminal's device guid, then queued as a New storage row that
 * holds the item's compact JSON. Both POST handlers follow the same pattern and commit all of
 * their rows with a single SaveChanges call. A /hi endpoint answers with a fixed greeting.
 */
using App.Extensions;
using App.Models;
using Nancy;
using Nancy.ModelBinding;
using Newtonsoft.Json;
using System;

namespace App.Nancy.Modules
{
    internal class MonitoringModule : NancyModule
    {
        private readonly AppDbContext _dbContext;
        private readonly TerminalInfo _terminalInfo;

        public MonitoringModule(AppDbContext dbContext, TerminalInfo terminalInfo)
        {
            _dbContext = dbContext;
            _terminalInfo = terminalInfo;

            Get("/hi", OnIndex);
            Post("/api/v1/monitoring/diagnostic_items", PostDiagnosticItems);
            Post("/api/v1/monitoring/request_items", PostRequestItems);
        }

        private string OnIndex(dynamic parameters)
        {
            return "Hi";
        }

        private string PostDiagnosticItems(dynamic parameters)
        {
            // The body must bind to an array. An empty array adds no rows, but the handler still
            // calls SaveChanges and returns an empty string.
            var bindedTerminal = this.Bind<DiagnosticItem[]>();
            foreach (var item in bindedTerminal)
            {
                // Id and TerminalId are set before ToJson, so the stored JSON carries them. The
                // StorageItem row gets its own, separate guid.
                item.Id = Guid.NewGuid();
                item.TerminalId = _terminalInfo.DeviceGuid;

                _dbContext.StorageItems.Add(new StorageItem
                {
                    CreatedAt = DateTime.Now,
                    Id = Guid.NewGuid(),
                    Status = Enums.StorageItemStatus.New,
                    Type = Enums.StorageItemType.Diagnostic,
                    JsonData = item.ToJson(Formatting.None)
                });
            }

            _dbContext.SaveChanges();

            return "";
        }

        private string PostRequestItems(dynamic parameters)
        {
            var bindedTerminal = this.Bind<RequestItem[]>();
            foreach (var item in bindedTerminal)
            {
                item.Id = Guid.NewGuid();
                item.TerminalId = _terminalInfo.DeviceGuid;

                _dbContext.StorageItems.Add(new StorageItem
                {
                    CreatedAt = DateTime.Now,
                    Id = Guid.NewGuid(),
                    Status = Enums.StorageItemStatus.New,
                    Type = Enums.StorageItemType.Request,
                    JsonData = item.ToJson(Formatting.None)
                });
            }

            _dbContext.SaveChanges();

            return "";
        }
    }
}
