// Stand-in for a third-party vault application's service: extension methods that call what the server offers applications.
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.Authentication;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;

namespace SampleApplication
{
    /// <summary>
    /// Extension methods that each call one server operation on their input and answer what came
    /// back. Only the methods its settings list under "Methods" may be called.
    /// </summary>
    public class ServerAccessService : SampleService, IExtensionMethodTarget
    {
        public ServerAccessService(SampleVaultApplication application, JObject settings)
            : base(application, settings)
        {
        }

        public bool CheckExtensionMethodAccess(IOperationContext operationContext, string instance, string method)
        {
            return ((JArray)this.Settings["Methods"] ?? new JArray()).Values<string>().Contains(method);
        }

        public string ExecuteExtensionMethod(IOperationContext operationContext, string instance, string method, string input)
        {
            IServerAccess server = this.Application.Context.ServerAccess;
            string[] words = input.Split(new[] { ' ' }, 3);
            switch (method)
            {
                case "serial":
                    return server.License.GetLicenseSerialNumber();
                case "submit":
                    // TYPE SENDER MESSAGE
                    server.License.SubmitLicensingMessage(words[0], words.ElementAtOrDefault(1), words.ElementAtOrDefault(2));
                    return "submitted";
                case "log":
                case "logrepeat":
                    try
                    {
                        throw new InvalidOperationException(input);
                    }
                    catch (InvalidOperationException ex)
                    {
                        server.Log.WriteToEventLog(instance, ex, method == "logrepeat");
                    }
                    return "logged";
                case "text":
                    // MAX PATH
                    return server.IntelligenceServices.GetTextContent(input.Split(new[] { ' ' }, 2)[1], int.Parse(words[0]));
                case "auth":
                    return server.Terminology.IsExtensionAuthenticationSet(instance, (ExtensionAuthenticationSpecialUserType)Enum.Parse(typeof(ExtensionAuthenticationSpecialUserType), input)).ToString();
                case "mode":
                    return server.Capabilities.GetServerBinaryExecutionMode();
                case "state":
                    return this.Application.DescribeState();
                default:
                    throw new ArgumentException("No extension method " + method);
            }
        }
    }
}
