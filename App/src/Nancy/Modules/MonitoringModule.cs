/*
 * Exposes the agent's local HTTP endpoints: a GET /hi check and two POST routes that each take a
 * JSON array of diagnostic or request items. Each posted item is stamped with a fresh Id and this
 * terminal's DeviceGuid, serialized to JSON, and queued as a StorageItem with status New. These
 * routes only store the data and send nothing onward.
 */
using System;

using App.Enums;
using App.Extensions;
using App.Models;

using Nancy;
using Nancy.ModelBinding;

namespace App.Nancy.Modules
{
    class MonitoringModule : NancyModule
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

        private string OnIndex(dynamic parameters) => "Hi";

        private string PostDiagnosticItems(dynamic parameters)
        {
            var models = this.Bind<DiagnosticItem[]>();

            foreach (var dto in models)
            {
                // Any Id or TerminalId the client sent is overwritten, so callers cannot choose
                // these values.
                dto.Id = Guid.NewGuid();
                dto.TerminalId = _terminalInfo.DeviceGuid;

                // The StorageItem gets its own Guid, separate from the item's Id, and CreatedAt is
                // in local time.
                _dbContext.StorageItems.Add(new StorageItem
                {
                    CreatedAt = DateTime.Now,
                    Id = Guid.NewGuid(),
                    Status = StorageItemStatus.New,
                    Type = StorageItemType.Diagnostic,
                    JsonData = dto.ToJson(),
                });
            }

            // A single save per request commits the whole batch together. An empty array saves
            // nothing and still returns an empty body.
            _dbContext.SaveChanges();

            return "";
        }
        
        private string PostRequestItems(dynamic parameters)
        {
            var models = this.Bind<RequestItem[]>();

            foreach (var dto in models)
            {
                dto.Id = Guid.NewGuid();
                dto.TerminalId = _terminalInfo.DeviceGuid;

                _dbContext.StorageItems.Add(new StorageItem
                {
                    CreatedAt = DateTime.Now,
                    Id = Guid.NewGuid(),
                    Status = StorageItemStatus.New,
                    Type = StorageItemType.Request,
                    JsonData = dto.ToJson(),
                });
            }

            _dbContext.SaveChanges();

            return "";
        }
    }
}
