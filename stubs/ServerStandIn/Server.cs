// Stand-in for the document server: starts the connector host for one vault and passes it one request per command line.
using CyviRel.Common;
using CyviRel.Common.Definitions;
using CyviRel.Common.Types;
using CyviRel.ExternalConnectorHost.ApplicationHosting;
using CyviRel.ExternalConnectorHost.ApplicationServiceHosts;
using CyviRelAPI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace ServerStandIn
{
    /// <summary>
    /// Plays the server's part for one vault: it keeps the vault's data, creates the connector
    /// host, loads the applications of an applications folder into it, and turns command lines
    /// into the host calls the server makes. Each area adds its commands in its own
    /// Commands.*.cs file, as methods marked with <see cref="CommandAttribute"/>.
    /// </summary>
    public partial class Server : IDisposable
    {
        private readonly Dictionary<string, Tuple<CommandAttribute, MethodInfo>> commands;

        private bool started;

        /// <summary>
        /// Opens the vault kept under a data folder (in memory without one) and reads the
        /// application definitions of an applications folder.
        /// </summary>
        public Server(string applicationsFolder, string dataFolder)
        {
            this.Store = ServerVaultStore.Open(dataFolder);
            this.Vault = new Vault(new VaultStore(this.Store.Name, this.Store.Guid));
            this.DataAccess = new ServerVaultDataAccess(this.Store, this.Vault);
            this.Definitions = ApplicationDefinition.ReadAll(applicationsFolder);
            this.commands = typeof(Server).GetMethods(BindingFlags.Instance | BindingFlags.NonPublic)
                .Where(m => m.GetCustomAttribute<CommandAttribute>() != null)
                .ToDictionary(m => m.GetCustomAttribute<CommandAttribute>().Word, m => Tuple.Create(m.GetCustomAttribute<CommandAttribute>(), m));
        }

        public ServerVaultStore Store { get; }

        /// <summary>
        /// Gets the vault login the server uses for the host: the permanent and the system
        /// administrator's login alike.
        /// </summary>
        public Vault Vault { get; }

        public ServerVaultDataAccess DataAccess { get; }

        public List<ApplicationDefinition> Definitions { get; }

        /// <summary>
        /// Gets the service hosts that the last update of the service hosts gave.
        /// </summary>
        public List<IServiceHost> ServiceHosts { get; private set; }

        /// <summary>
        /// Set once the quit command has been given.
        /// </summary>
        public bool Quitting { get; private set; }

        /// <summary>
        /// Starts the host and loads the applications, then builds the service hosts with the
        /// given context (the server's answer on the metadata-layer licence).
        /// </summary>
        public void Start(ServiceHostInitializationContext initializationContext)
        {
            foreach (var definition in this.Definitions)
            {
                Directory.CreateDirectory(definition.ToApplicationInfo(null).TempPath);
            }
            // The server's own feature switch: this server hands objects to applications' object indexers.
            CyviRel.Common.FlaggedFeatures.Server.ObjectIndexerVaultApp = true;
            this.CreateHost();
            this.started = true;
            this.Host.Start(this.Vault, this.GetSystemUsers(), this.DataAccess, null);
            this.Host.InitializeApplications(this.Definitions.Select(d => d.ToApplicationInfo(this.Store.ApplicationLicenses.TryGetValue(d.Guid, out string code) ? code : null)).ToList(), this.Vault);
            this.UpdateServiceHosts(initializationContext);
        }

        /// <summary>
        /// Runs one command line and gives its answer; an error is answered as "error: ...".
        /// </summary>
        public string Execute(string line)
        {
            string[] parts = (line ?? "").Trim().Split(new[] { ' ', '\t' }, 2, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0)
            {
                return "";
            }
            if (!this.commands.TryGetValue(parts[0], out var command))
            {
                return "error: unknown command " + parts[0] + " (help lists the commands)";
            }
            string[] usage = command.Item1.Usage.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string[] arguments = parts.Length > 1 && usage.Length > 0
                ? parts[1].Split(new[] { ' ', '\t' }, usage.Length, StringSplitOptions.RemoveEmptyEntries)
                : new string[0];
            if (arguments.Length < usage.Count(u => !u.StartsWith("[")))
            {
                return "usage: " + command.Item1.Word + " " + command.Item1.Usage;
            }
            try
            {
                return (string)command.Item2.Invoke(this, new object[] { arguments });
            }
            catch (TargetInvocationException ex)
            {
                return "error: " + ex.InnerException.GetType().Name + ": " + ex.InnerException.Message;
            }
        }

        /// <summary>
        /// Stops the host as the server does: prepare, unload the applications, stop.
        /// </summary>
        public void Stop()
        {
            if (!this.started)
            {
                return;
            }
            this.started = false;
            this.Host.PrepareToStop();
            this.Host.UninitializeApplications(this.Vault);
            this.Host.Stop();
            this.FreeHost();
        }

        public void Dispose()
        {
            this.Stop();
        }

        /// <summary>
        /// Points the licensing messages of the vault at a URL: the registry value the host reads.
        /// </summary>
        public void SetLicensingMessageServer(string url)
        {
            string key = @"Software\Motive\CyviRel\" + VersionInfo.M_VERSION_STRING + @"\Server\MFServer\VaultOptions\" + this.Vault.GetGUID();
            using (var vaultOptions = RegistryHelper.HKEY_LOCAL_MACHINE.CreateSubKey(key))
            {
                vaultOptions.SetValue("CyviRelLicenseMsgServer", url);
            }
        }

        /// <summary>
        /// Finds an application by its folder name or GUID.
        /// </summary>
        private ApplicationDefinition FindApplication(string application)
        {
            return this.Definitions.FirstOrDefault(d => string.Equals(d.Id, application, StringComparison.OrdinalIgnoreCase)
                    || (Guid.TryParse(application, out Guid guid) && d.Guid == guid))
                ?? throw new ArgumentException("No application " + application);
        }

        [Command("help", "", "lists the commands")]
        private string Help(string[] arguments)
        {
            return string.Join("\n", this.commands.Values.OrderBy(c => c.Item1.Word).Select(c => (c.Item1.Word + " " + c.Item1.Usage).Trim() + ": " + c.Item1.Description));
        }

        [Command("quit", "", "stops the host and ends")]
        private string Quit(string[] arguments)
        {
            this.Quitting = true;
            return "stopping";
        }
    }

    /// <summary>
    /// Marks a method of <see cref="Server"/> as a command: it takes the words of the command
    /// line after the command word (the last one takes the rest of the line) and gives the answer.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CommandAttribute : Attribute
    {
        public CommandAttribute(string word, string usage, string description)
        {
            this.Word = word;
            this.Usage = usage;
            this.Description = description;
        }

        public string Word { get; }

        /// <summary>
        /// The arguments, e.g. "APP [CODE]"; those in brackets may be left out.
        /// </summary>
        public string Usage { get; }

        public string Description { get; }
    }
}
