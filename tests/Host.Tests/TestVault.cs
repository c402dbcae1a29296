using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using CyviRel.Common.Types;
using CyviRel.ExternalConnectorHost.ApplicationHosting;
using ServerStandIn;
using Xunit;

// The host keeps process-wide state (system contexts, the event log file): one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// A vault of the server stand-in, started over copies of the example applications in a
/// temporary folder (the host deletes files from application folders).
/// </summary>
sealed class TestVault : IDisposable
{
    public readonly string Folder = Path.Combine(Path.GetTempPath(), "host-tests-" + System.Guid.NewGuid().ToString("N"));

    public readonly Server Server;

    static TestVault()
    {
        Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), "host-tests-registry"));
    }

    public TestVault(Action<TestVault> beforeStart = null, bool metadataLayerLicensed = false)
    {
        string apps = typeof(TestVault).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "SampleApplications").Value;
        foreach (string file in Directory.GetFiles(apps, "*", SearchOption.AllDirectories))
        {
            string copy = Path.Combine(this.Folder, "apps", file.Substring(apps.Length + 1));
            Directory.CreateDirectory(Path.GetDirectoryName(copy));
            File.Copy(file, copy);
        }
        Environment.SetEnvironmentVariable("CYVIREL_EVENTLOG", Path.Combine(this.Folder, "events.log"));
        this.Server = new Server(Path.Combine(this.Folder, "apps"), Path.Combine(this.Folder, "data"));
        beforeStart?.Invoke(this);
        this.Server.Start(new ServiceHostInitializationContext { IntelligentMetadataLayerLicenseValid = metadataLayerLicensed });
    }

    public ApplicationHost Host => this.Server.Host;

    public string[] Events => ServerVaultDataAccess.ReadEvents();

    /// <summary>
    /// A path in the folder of the repository application's connection "docs".
    /// </summary>
    public string Docs(string path = "") => Path.Combine(this.Folder, "apps", "repository", "docs", path);

    /// <summary>
    /// The version the sample connector gives a file of "docs": its last write time.
    /// </summary>
    public string Version(string path) => File.GetLastWriteTimeUtc(this.Docs(path)).Ticks.ToString();

    /// <summary>
    /// Reads until what is read is done, for ten seconds at most, and gives the last read.
    /// </summary>
    public static T Until<T>(Func<T> read, Func<T, bool> done)
    {
        for (int i = 0; i < 100 && !done(read()); i++)
        {
            Thread.Sleep(100);
        }
        return read();
    }

    public Guid Guid(string application) => this.Server.Definitions.Single(d => d.Id == application).Guid;

    /// <summary>
    /// The application object of the given class, through its domain's proxy.
    /// </summary>
    public T App<T>() => (T)this.Host.Applications.Select(h => (object)h.Value).First(a => a.GetType() == typeof(T));

    public string Ext(string method, string input = "", string instance = "inst")
    {
        return this.Server.Execute("ext sample ServerAccess " + instance + " " + method + " " + input);
    }

    public void Dispose()
    {
        this.Server.Dispose();
        Directory.Delete(this.Folder, true);
    }
}
