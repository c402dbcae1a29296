// Stand-in for the document server: its requests to the intelligence services (metadata suggestions for uploaded files).
using CyviRel.Common.Types;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace ServerStandIn
{
    public unsafe partial class Server
    {
        /// <summary>
        /// Builds the native request, converts it through the bridge, calls the intelligence host
        /// through its native holder, and lists the suggested values as the server receives them.
        /// </summary>
        [Command("suggest", "FILE... [OPTIONS]", "suggests property values for files (OPTIONS: --type OBJECTTYPE, --services NAME,...)")]
        private string Suggest(string[] arguments)
        {
            var holder = (CIntelligenceServiceHost*)this.GetServiceHostHolder(CServiceHostKind.Intelligence);
            if (holder == null)
            {
                return "no intelligence host runs (it needs the metadata-layer licence)";
            }
            string[] words = string.Join(" ", arguments).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            var files = new StringCollection();
            var services = new string[0];
            var request = (CMF_AutomaticMetadataRequest*)NativeHeap.Allocate((uint)sizeof(CMF_AutomaticMetadataRequest));
            AutomaticMetadataResult result;
            try
            {
                for (int i = 0; i < words.Length; i++)
                {
                    if (words[i] == "--type" && i + 1 < words.Length)
                    {
                        request->ObjectType = int.Parse(words[++i]);
                    }
                    else if (words[i] == "--services" && i + 1 < words.Length)
                    {
                        services = words[++i].Split(',');
                    }
                    else
                    {
                        files.Add(Path.GetFullPath(words[i]));
                    }
                }
                ToNative(services, &request->IntelligenceServices, &request->IntelligenceServicesCount);
                result = Module1.GetIntelligenceServiceHost(holder).GetAutomaticMetadataForFiles(
                    this.Vault, this.GetSystemUsers()[0], Module1.ConvertFromNative(request), null, null, files);
            }
            finally
            {
                for (int i = 0; i < request->IntelligenceServicesCount; i++)
                {
                    NativeHeap.Free((void*)((CMF_String*)request->IntelligenceServices)[i].Value);
                }
                NativeHeap.Free((void*)request->IntelligenceServices);
                NativeHeap.Free(request);
            }

            // The suggested values reach the server in native form.
            var values = new PropertyValueCollection();
            foreach (var suggestion in result.PropertyValueSuggestions)
            {
                values.Add(suggestion.PropertyValue);
            }
            var received = new PropertyValueCollection();
            var nativeValues = (CMF_PropertyValueArray*)NativeHeap.Allocate((uint)sizeof(CMF_PropertyValueArray));
            Module1.ConvertToNative(values, nativeValues);
            Module1.ConvertFromNative(nativeValues, received);
            Module1.Destructor(nativeValues);
            NativeHeap.Free(nativeValues);

            var lines = new List<string>();
            for (int i = 0; i < received.Count; i++)
            {
                var suggestion = result.PropertyValueSuggestions[i];
                Lookup lookup = received[i].Value.Value.Lookup;
                lines.Add(string.Format(CultureInfo.InvariantCulture, "{0} = {1}{2} {3:F2}", this.Store[received[i].PropertyDef]?.Name ?? received[i].PropertyDef.ToString(),
                    received[i].Value.Value.Text ?? lookup.Name, lookup == null ? "" : suggestion.CreatesNewValue ? " [new]" : " [" + lookup.ObjID.Type + "-" + lookup.ObjID.ID + "]", suggestion.Quality));
            }
            return lines.Count == 0 ? "no suggestions" : string.Join("\n", lines);
        }
    }
}
