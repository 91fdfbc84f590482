/*
 * Hosts the agent in-process for tests. Test settings are laid over its configuration, and a fake
 * takes the place of the hub listener. The fake opens no connection; it records the acks and
 * existence signals the agent sends and holds the callbacks set on it. Every factory shares the
 * datasources.json file in the output folder, and the assembly attribute above turns off parallel
 * test runs. Tests reach the built host's services through Resolve.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Autofac;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Taxation.Gateway.Agent.RequestHandling;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Taxation.Gateway.Agent.Tests
{
    /// <summary>
    /// The agent as Program builds it, with settings laid over its configuration and the hub
    /// connection replaced by FakeRequestListener.
    /// </summary>
    public class AgentFactory : WebApplicationFactory<Program>
    {
        private readonly Dictionary<string, string> settings;

        /// <summary>
        /// A static constructor runs once per test process, before the first factory is made. Data
        /// sources stored by earlier runs therefore never show up in this one, while tests within
        /// one run still share the file.
        /// </summary>
        static AgentFactory()
        {
            // Each run starts without the data sources of the runs before it.
            File.Delete(Path.Join(AppContext.BaseDirectory, "Configuration", "datasources.json"));
        }

        public AgentFactory(Dictionary<string, string> settings = null)
        {
            // A null argument becomes an empty dictionary, so AddInMemoryCollection always gets a
            // collection and the agent runs on its own configuration alone.
            this.settings = settings ?? new Dictionary<string, string>();
        }

        /// <summary>
        /// Each factory has one listener, and this same instance is registered in the container, so
        /// a test sees exactly what the agent sent through it.
        /// </summary>
        public FakeRequestListener Listener { get; } = new FakeRequestListener();

        public T Resolve<T>()
        {
            // Reading Services makes the factory build and start the host on first use.
            // GetRequiredService throws if the type is not registered.
            return this.Services.GetRequiredService<T>();
        }

        protected override IHost CreateHost(IHostBuilder builder)
        {
            builder.ConfigureAppConfiguration(configuration => configuration.AddInMemoryCollection(this.settings));
            // Registering the instance as IAgentRequestListener replaces the agent's real hub
            // listener, since Autofac resolves the last registration made for a service.
            builder.ConfigureContainer<ContainerBuilder>(container => container.RegisterInstance(this.Listener).As<IAgentRequestListener>());
            return base.CreateHost(builder);
        }
    }

    public class FakeRequestListener : IAgentRequestListener
    {
        public Func<Request, Task> RequestReceived { get; set; }

        public Action<CancellationRequest> CancellationRequestReceived { get; set; }

        public Func<ExistenceRequest, Task> ExistenceRequestReceived { get; set; }

        public List<SendRequestAckRequest> Acks { get; } = new List<SendRequestAckRequest>();

        public SignalRequestExistenceRequest LastExistence { get; private set; }

        public Task StartConnection() => Task.CompletedTask;

        public void StopConnection()
        {
        }

        public Task SignalRequestExistence(SignalRequestExistenceRequest request)
        {
            // Only the latest signal is kept; each call overwrites the one before.
            this.LastExistence = request;
            return Task.CompletedTask;
        }

        public Task SendRequestAck(SendRequestAckRequest request)
        {
            // Acks can arrive from several request threads at once, so adds are serialized on the
            // list itself. Code that reads the list while the agent runs needs the same lock.
            lock (this.Acks)
            {
                this.Acks.Add(request);
            }
            return Task.CompletedTask;
        }
    }
}
