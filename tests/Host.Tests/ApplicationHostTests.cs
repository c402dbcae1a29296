using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using CyviRel.Common.FlaggedFeatures;
using CyviRel.Common.Types;
using CyviRel.Extensibility.Applications;
using CyviRel.ExternalConnectorHost.IntelligenceServiceHosting;
using CyviRelAPI;
using SampleApplication;
using ServerStandIn;
using Xunit;

public class ApplicationHostTests
{
    /// <summary>
    /// Substring that singles out the metadata-layer licence refusal among the logged events.
    /// </summary>
    const string NoLicenseForIML = "no valid license for the intelligent metadata layer";

    [Fact]
    public void StartLoadsEachApplicationIntoItsOwnDomainAndStopUnloadsThem()
    {
        using (var vault = new TestVault())
        {
            var host = vault.Host;
            Assert.Equal("Sample Vault", host.ErrorReporter.VaultName);
            // Domains are gathered in the order of Server.Definitions, so the expected names and
            // the index used below depend on that order.
            var domains = vault.Server.Definitions.Select(d => host.GetRemoteDomainByApplicationGuid(d.Guid).AppDomain).ToList();
            Assert.Equal(new[] { "Object Indexer Sample Application", "Intelligence Sample Application", "Licensed Sample Application", "Repository Sample Application", "Sample Application" }, domains.Select(d => d.FriendlyName));
            Assert.DoesNotContain(AppDomain.CurrentDomain, domains);
            // Index 4 is the fifth definition, "Sample Application". Its configuration file must
            // be the copy under the vault's own folder.
            Assert.Equal(Path.Combine(vault.Folder, "apps", "sample", "SampleApplication.dll.config"), domains[4].SetupInformation.ConfigurationFile);
            // The application's copy of the SDK gives way to the host's.
            Assert.False(File.Exists(Path.Combine(vault.Folder, "apps", "sample", "CyviRel.Extensibility.dll")));
            // The proxies are captured before the stop so that they can be probed after their
            // domains are gone.
            var applications = host.Applications.Select(h => h.Value).ToList();

            vault.Server.Stop();
            // Stopping the server also clears the host's data access.
            Assert.Null(host.ServerVaultDataAccess);
            foreach (IApplication application in applications)
            {
                // Any call through a proxy into an unloaded domain throws, which proves that every
                // domain was unloaded.
                Assert.Throws<AppDomainUnloadedException>(() => application.Services);
            }
            // Nothing but the refused metadata-layer licence (intelligence, repository) was reported.
            Assert.Equal(new[] { true, true }, vault.Events.Select(e => e.Contains(NoLicenseForIML)));
        }
    }

    [Fact]
    public void WithoutTheMetadataLayerLicenceIntelligenceApplicationsAreReportedAndDropped()
    {
        using (var vault = new TestVault())
        {
            // The default TestVault passes IntelligentMetadataLayerLicenseValid = false, so no
            // intelligence host is created and the refusal names the application.
            Assert.Empty(vault.Server.ServiceHosts.OfType<IntelligenceServiceHost>());
            Assert.Contains("Intelligence Sample Application: ", vault.Events.First(e => e.Contains(NoLicenseForIML)));
        }
        // A fresh vault with its own folder and log, this time started with the licence valid.
        using (var vault = new TestVault(metadataLayerLicensed: true))
        {
            Assert.Single(vault.Server.ServiceHosts.OfType<IntelligenceServiceHost>());
            Assert.DoesNotContain(vault.Events, e => e.Contains(NoLicenseForIML));
        }
    }

    [Fact]
    public void ExtensionMethodsAreFoundByApplicationAndServiceAndCheckedFirst()
    {
        using (var vault = new TestVault())
        {
            Guid sample = vault.Guid("sample");
            string service = vault.Server.Definitions.Single(d => d.Id == "sample").FindService("ServerAccess");
            // The "mode" method returns the host's flagged-feature execution mode, so both sides
            // must read the same value.
            Assert.Equal(FlaggedFeatureModule.GetServerBinaryExecutionMode(), vault.Host.ExecuteExtensionMethod(vault.Server.Vault, sample, service, "i", "mode", ""));
            // An unknown method would throw ArgumentException; the access check comes first.
            Assert.Throws<UnauthorizedAccessException>(() => vault.Host.ExecuteExtensionMethod(vault.Server.Vault, sample, service, "i", "forbidden", ""));
            // The licensed application's GUID is paired with the sample's service name.
            // Assert.Throws needs the exact type Exception, and the message must name the service
            // that was not found.
            var notFound = Assert.Throws<Exception>(() => vault.Host.ExecuteExtensionMethod(vault.Server.Vault, vault.Guid("licensed"), service, "i", "mode", ""));
            Assert.Contains(service, notFound.Message);
        }
    }

    [Fact]
    public void ApplicationLicencesGateTheServicesAndTheReinitialization()
    {
        using (var vault = new TestVault())
        {
            var host = vault.Host;
            Guid licensed = vault.Guid("licensed");
            // An unknown code gives Invalid with details, an application without licensing gives
            // NotNeeded and an empty string, and an unknown GUID gives Uninitialized.
            Assert.Equal(MFApplicationLicenseStatus.MFApplicationLicenseStatusInvalid, host.GetApplicationLicenseStatus(licensed, "any"));
            Assert.Equal("licence code 'any' is not valid", host.GetApplicationLicenseDetails(licensed, "any"));
            Assert.Equal(MFApplicationLicenseStatus.MFApplicationLicenseStatusNotNeeded, host.GetApplicationLicenseStatus(vault.Guid("sample"), "any"));
            Assert.Equal("", host.GetApplicationLicenseDetails(vault.Guid("sample"), "any"));
            Assert.Equal(MFApplicationLicenseStatus.MFApplicationLicenseStatusUninitialized, host.GetApplicationLicenseStatus(Guid.NewGuid(), ""));

            var application = vault.App<LicensedSampleApplication>();
            // Each status value is tried in turn. The application is told to accept the code named
            // after that status, and then the host is given that code. For example, Grace is
            // valid, so InitializeCount rises by one and Services is set; Invalid leaves both
            // unchanged.
            foreach (MFApplicationLicenseStatus status in Enum.GetValues(typeof(MFApplicationLicenseStatus)))
            {
                bool valid = status is MFApplicationLicenseStatus.MFApplicationLicenseStatusValid or MFApplicationLicenseStatus.MFApplicationLicenseStatusGrace
                    or MFApplicationLicenseStatus.MFApplicationLicenseStatusValidWithWarnings;
                application.AcceptLicenseCode(status.ToString(), status);
                int initializations = application.InitializeCount;
                host.SetApplicationLicense(vault.Server.Vault, licensed, status.ToString());
                Assert.Equal(valid ? initializations + 1 : initializations, application.InitializeCount);
                Assert.Equal(valid, application.Services != null);

                // A licensed application reaches the metadata-layer gate only while its licence is valid.
                int refusals = vault.Events.Count(e => e.Contains("Licensed Sample Application: " + "The application provides"));
                // The default context has the metadata-layer licence off, so a validly licensed
                // application adds exactly one refusal event and an invalid one adds none.
                host.UpdateServiceHosts(vault.Server.Vault, new ServiceHostInitializationContext());
                Assert.Equal(valid ? refusals + 1 : refusals, vault.Events.Count(e => e.Contains("Licensed Sample Application: " + "The application provides")));
            }
        }
    }

    [Fact]
    public void ReinitializationAndStructureChangeReachEveryApplication()
    {
        using (var vault = new TestVault())
        {
            var application = vault.App<SampleVaultApplication>();
            vault.Host.ReInitializeApplications(vault.Server.Vault);
            // Each call re-initializes once: ReInitializeApplications brings the count to 1 and
            // the structure change brings it to 2.
            Assert.Equal(1, application.ReinitializeCount);
            vault.Host.NotifyMetadataStructureChange(vault.Server.Vault);
            Assert.Equal(2, application.ReinitializeCount);
            // The structure change also sends a single cache-clearing request to the store.
            Assert.Equal(new[] { "ClearMetadataStructureCaches" }, vault.Server.Store.Requests);
            // Re-initializing the intelligence and repository applications, which have no host, reported nothing.
            Assert.Equal(2, vault.Events.Length);
        }
    }

    [Fact]
    public void ServerAccessAnswersApplications()
    {
        string file = Path.GetTempFileName();
        File.WriteAllText(file, "hello world");
        // Binding to port 0 makes the system pick a free loopback port. The listener is stopped at
        // once so that HttpListener can use that port.
        var port = new TcpListener(IPAddress.Loopback, 0);
        port.Start();
        string url = "http://127.0.0.1:" + ((IPEndPoint)port.LocalEndpoint).Port + "/licensing/";
        port.Stop();
        using (var listener = new HttpListener())
        using (var vault = new TestVault(v =>
        {
            // These values are set before the server starts, so the ServerAccess answers and the
            // submitted form carry them.
            v.Server.Store.LicenseSerialNumber = "SN-7";
            v.Server.Store.LicenseCode = "LC-7";
            v.Server.Store.ExtensionAuthentications.Add(new ExtensionAuthentication { UserType = ExtensionAuthenticationSpecialUserType.ConnectorHost, Extension = "inst" });
        }))
        {
            Assert.Equal("SN-7", vault.Ext("serial"));
            Assert.Equal("hello", vault.Ext("text", "5 " + file));
            Assert.Equal("True", vault.Ext("auth", "ConnectorHost"));
            Assert.Equal("False", vault.Ext("auth", "Administrator"));
            Assert.Equal(FlaggedFeatureModule.GetServerBinaryExecutionMode(), vault.Ext("mode"));

            listener.Prefixes.Add(url);
            listener.Start();
            vault.Server.SetLicensingMessageServer(url);
            // The context is awaited before the submit so that the posted form is caught. The
            // 10-second wait bounds the test.
            var request = listener.GetContextAsync();
            Assert.Equal("submitted", vault.Ext("submit", "Usage sender hello there"));
            Assert.True(request.Wait(10000));
            string form = new StreamReader(request.Result.Request.InputStream).ReadToEnd();
            request.Result.Response.Close();
            // The form is URL-encoded: spaces become "+" and "/" becomes "%2F". The input splits
            // into type, sender and message, where the message is the rest, "hello there".
            foreach (string field in new[] { "type=Usage", "senderName=sender", "message=hello+there", "licSerNumber=SN-7", "licCode=LC-7", "customerName=N%2FA", "vaultName=Sample+Vault" })
            {
                Assert.Contains(field, form.Split('&'));
            }
        }
        File.Delete(file);
    }

    [Fact]
    public void RepeatedSimilarErrorsAreLoggedFourTimesWithAWarningThenDropped()
    {
        using (var vault = new TestVault())
        {
            // Six distinct "boom i" messages go to instance "inst", with one plain log to
            // "unsuppressed" after each. Every call returns "logged", even once the message is
            // dropped.
            for (int i = 0; i < 6; i++)
            {
                Assert.Equal("logged", vault.Ext("logrepeat", "boom " + i));
                vault.Ext("log", "plain", "unsuppressed");
            }
            // The same kind of error on instance "other" is still logged once, so the repetition
            // count is kept per instance.
            vault.Ext("logrepeat", "boom", "other");
            var events = vault.Events;
            // The text after the last ": " is the message, and only the first four survive.
            Assert.Equal(new[] { "boom 0", "boom 1", "boom 2", "boom 3" }, events.Where(e => e.Contains(" Sample Application: inst: ")).Select(e => e.Substring(e.LastIndexOf(": ") + 2)));
            Assert.Contains(" Warning ", Assert.Single(events, e => e.Contains("Sample Application: inst: This error has occurred repeatedly")));
            Assert.Equal(6, events.Count(e => e.Contains(" Sample Application: unsuppressed: ")));
            Assert.Single(events, e => e.Contains(" Sample Application: other: "));
        }
    }
}
