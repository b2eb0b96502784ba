using System;

namespace SelraNia.EmailGateway.Logic.Tasks
{
    /// <summary>
    /// A task that the gateway service configures once and runs on each timer tick.
    /// </summary>
    public interface IGatewayTask : IDisposable
    {
        string Name { get; }

        bool Busy { get; }

        void Configure(GatewayOptions options);

        void Run();
    }
}
