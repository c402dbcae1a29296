// Stand-in for the document server: its requests about vault applications (extension methods, licences, re-initialization).
using System.Linq;

namespace ServerStandIn
{
    public partial class Server
    {
        [Command("apps", "", "lists the applications and their services")]
        private string Applications(string[] arguments)
        {
            return string.Join("\n", this.Definitions.Select(d => string.Format("{0} {1:B} {2}: {3}", d.Id, d.Guid, d.Name,
                string.Join(", ", d.Services.Select(s => s["Name"] + " " + s["Guid"])))));
        }

        [Command("ext", "APP SERVICE INSTANCE METHOD [INPUT]", "runs an extension method of a service (SERVICE: its name or GUID)")]
        private string ExtensionMethod(string[] arguments)
        {
            var application = this.FindApplication(arguments[0]);
            return this.Host.ExecuteExtensionMethod(this.Vault, application.Guid, application.FindService(arguments[1]) ?? arguments[1],
                arguments[2], arguments[3], arguments.Length > 4 ? arguments[4] : "");
        }

        [Command("license", "APP [CODE]", "shows the licence status and details of an application")]
        private string License(string[] arguments)
        {
            var application = this.FindApplication(arguments[0]);
            string code = arguments.Length > 1 ? arguments[1] : "";
            return this.Host.GetApplicationLicenseStatus(application.Guid, code) + ": " + this.Host.GetApplicationLicenseDetails(application.Guid, code);
        }

        [Command("setlicense", "APP CODE", "sets the licence code of an application")]
        private string SetLicense(string[] arguments)
        {
            var application = this.FindApplication(arguments[0]);
            this.Host.SetApplicationLicense(this.Vault, application.Guid, arguments[1]);
            this.Store.ApplicationLicenses[application.Guid] = arguments[1];
            this.Store.Save();
            return this.License(new[] { arguments[0] });
        }

        [Command("reinit", "", "re-initializes the applications")]
        private string Reinitialize(string[] arguments)
        {
            this.Host.ReInitializeApplications(this.Vault);
            return "applications re-initialized";
        }

        [Command("structure", "", "tells the host that the metadata structure has changed")]
        private string MetadataStructureChanged(string[] arguments)
        {
            this.Host.NotifyMetadataStructureChange(this.Vault);
            return "metadata structure reloaded, applications re-initialized";
        }
    }
}
