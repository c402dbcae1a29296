// Stand-in for the document server's native side: keeps the connector host and its service hosts in native holders and passes native data through the bridge (Module1).
using CyviRel.Common.Types;
using CyviRel.ExternalConnectorHost.ApplicationHosting;
using System.Collections.Generic;

namespace ServerStandIn
{
    public unsafe partial class Server
    {
        /// <summary>
        /// The native holder of the connector host: a GCHandle in a 4-byte slot.
        /// </summary>
        private CApplicationHostHandle* hostHolder;

        /// <summary>
        /// The native array of the service hosts, one holder per host, as the bridge built it.
        /// </summary>
        private CServiceHost* serviceHostWrappers;

        private int serviceHostWrapperCount;

        /// <summary>
        /// Gets the connector host, through its native holder.
        /// </summary>
        public ApplicationHost Host => this.hostHolder == null ? null : Module1.GetApplicationHost(this.hostHolder);

        /// <summary>
        /// Gets the native holder of the service host of a kind; null if there is none.
        /// </summary>
        internal void* GetServiceHostHolder(CServiceHostKind kind)
        {
            for (int i = 0; i < this.serviceHostWrapperCount; i++)
            {
                if (this.serviceHostWrappers[i].Kind == kind)
                {
                    return (void*)this.serviceHostWrappers[i].Holder;
                }
            }
            return null;
        }

        private void CreateHost()
        {
            this.hostHolder = Module1.AllocApplicationHostHandle((CApplicationHostHandle*)NativeHeap.Allocate((uint)sizeof(CApplicationHostHandle)));
            Module1.SetApplicationHost(this.hostHolder, new ApplicationHost());
        }

        private void FreeHost()
        {
            this.FreeServiceHostWrappers();
            Module1.FreeApplicationHostHandle(this.hostHolder);
            NativeHeap.Free(this.hostHolder);
            this.hostHolder = null;
        }

        /// <summary>
        /// The server's system user, the one the host uses for background work, as the native
        /// server passes it.
        /// </summary>
        private List<CallInformation> GetSystemUsers()
        {
            var systemUser = (CMF_ExtensionCallInformation*)NativeHeap.Allocate((uint)sizeof(CMF_ExtensionCallInformation));
            WriteUser(null, systemUser);
            try
            {
                return new List<CallInformation> { Module1.ConvertFromNative(systemUser) };
            }
            finally
            {
                NativeHeap.Free(systemUser);
            }
        }

        /// <summary>
        /// Writes a user of the vault, or (null) the system user with its rights, in its native form.
        /// </summary>
        private static void WriteUser(CallInformation user, CMF_ExtensionCallInformation* target)
        {
            target->UserID = user?.UserID ?? -1;
            target->SpecialUserType = (int)(user?.SpecialUserType ?? ExtensionAuthenticationSpecialUserType.ServiceAccount);
            target->UserCanSeeAllObjects = target->UserCanEditAndDeleteAllObjects = target->UserCanSeeDeletedObjects = user == null;
        }

        /// <summary>
        /// Updates the service hosts with the context converted from its native form, and builds
        /// the native holders of the hosts.
        /// </summary>
        private void UpdateServiceHosts(ServiceHostInitializationContext initializationContext)
        {
            var nativeContext = (CMF_ServiceHostInitializationContext*)NativeHeap.Allocate((uint)sizeof(CMF_ServiceHostInitializationContext));
            nativeContext->IntelligentMetadataLayerLicenseValid = initializationContext.IntelligentMetadataLayerLicenseValid;
            try
            {
                this.ServiceHosts = this.Host.UpdateServiceHosts(this.Vault, Module1.ConvertFromNative(nativeContext));
            }
            finally
            {
                NativeHeap.Free(nativeContext);
            }
            this.FreeServiceHostWrappers();
            this.serviceHostWrappers = (CServiceHost*)NativeHeap.Allocate((uint)(this.ServiceHosts.Count * sizeof(CServiceHost)));
            this.serviceHostWrapperCount = this.ServiceHosts.Count;
            Module1.ConstructGeneratedWrappers(this.ServiceHosts, this.serviceHostWrappers);
        }

        private void FreeServiceHostWrappers()
        {
            for (int i = 0; i < this.serviceHostWrapperCount; i++)
            {
                Module1.FreeServiceHostHandle((CServiceHostHandle*)this.serviceHostWrappers[i].Holder);
                Module1.free((void*)this.serviceHostWrappers[i].Holder);
            }
            NativeHeap.Free(this.serviceHostWrappers);
            this.serviceHostWrappers = null;
            this.serviceHostWrapperCount = 0;
        }
    }
}
