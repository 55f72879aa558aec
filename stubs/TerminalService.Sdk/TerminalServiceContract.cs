// Stand-in for the TerminalService client SDK: the contract that the agent calls.
namespace TerminalService.Sdk.Enums
{
    public enum TerminalTaskStatus
    {
        Success,
        Failed,
        Done
    }
}

namespace TerminalService.Sdk.Models.Terminals
{
    public class TerminalTask<T>
    {
        public Guid Id { get; set; }

        public T Payload { get; set; }
    }
}

namespace TerminalService.Sdk.Interfaces
{
    using TerminalService.Sdk.Enums;
    using TerminalService.Sdk.Models.Terminals;

    public interface ITerminalServiceClient
    {
        Task<bool> TryUpdateTaskAsync(Guid taskId, TerminalTaskStatus status, object result);
    }

    public interface ITerminalService
    {
        ITerminalServiceClient Client { get; }

        void SubscribeTaskCreated<T>(string name, Action<TerminalTask<T>> handler);

        void SubscribeUpdateConfiguration<T>(Action<T> handler);

        Task UpdateConfigAsync<T>(T config);

        Task TaskCompleteAsync(Guid taskId, TerminalTaskStatus status, object result, string filePath = null);
    }
}
