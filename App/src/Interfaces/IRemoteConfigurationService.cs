/*
 * Remote agent configuration: get, load, save, and observe changes through Changed; the service is
 * disposable.
 */
using System;
using App.Models.Config;

namespace App.Interfaces
{
    public interface IRemoteConfigurationService : IDisposable
    {
        IObservable<MonitoringAgentConfig> Changed { get; }

        MonitoringAgentConfig Get();
        MonitoringAgentConfig Load();
        void Save(MonitoringAgentConfig config);
    }
}
