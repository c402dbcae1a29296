using System;
using System.Linq;
using CyviRel.Common.Types;
using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.Extensibility.Authentication;
using System.Collections.Generic;

#pragma warning disable CA1001 // Types that own disposable fields should be disposable (IAuthenticationDataStore is implemented through MarshalByRefObject so it's called remotely and cannot be disposed)

namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting
{
	/// <summary>
	/// Handles storing authentication data that's entered by <see cref="IAuthenticator"/>.
	/// </summary>
	internal class RepositoryConnectorAuthenticationRefreshCallback
		: MarshalByRefObject
		, IAuthenticationDataStore
	{
		/// <summary>
		/// Creates a new instance that stores authentication information.
		/// </summary>
		/// <param name="system">The system that's trying to get login credentials.</param>
		/// <param name="dataAccess">A data access class.</param>
		/// <param name="effectiveUser">The effective user for the <paramref name="dataAccess"/> call.</param>
		public RepositoryConnectorAuthenticationRefreshCallback(string system, IServerVaultDataAccess dataAccess, EffectiveUser effectiveUser)
		{
			this.ExtensionName = system;
			this.ServerAccess = dataAccess;
			this.ExtensionUser = effectiveUser;
			this.AuthenticationDataUpdated = false;
		}

		/// <summary>
		/// The extension name
		/// </summary>
		private string ExtensionName { get; }

		/// <summary>
		/// The named user login.
		/// </summary>
		private EffectiveUser ExtensionUser { get; }

		/// <summary>
		/// The server access.
		/// </summary>
		private IServerVaultDataAccess ServerAccess { get; }

		/// <summary>
		/// Flag which indicates whether the authentication data has been updated.
		/// </summary>
		public bool AuthenticationDataUpdated { get; set; }

		/// <summary>
		/// Updates authentication data.
		/// </summary>
		/// <param name="data">The authentication data. Causes an error to be thrown if null.</param>
		/// <param name="loginAccount">The login account.</param>
		public void UpdateAuthenticationData(AuthenticationData data, string loginAccount)
		{
			// Each key and value of data.Data is stored as a text named value under the provider
			// name, so RetrieveAuthenticationData can rebuild the same dictionary.
			ExtensionAuthenticationResponse d = new ExtensionAuthenticationResponse();
			d.ConfigurationName = data.AuthenticationProvider;

			foreach (var v in data.Data)
			{
				var namedValue = new NamedValue();
				namedValue.Name = v.Key;
				namedValue.Value = TypedValue.Text(v.Value);
				d.Output.Add(namedValue);
			}

			// Entries are keyed by user id, user type, extension name and login account, so a
			// second update for the same keys is stored through
			// AddOrUpdateExtensionAuthentication.
			this.ServerAccess.AddOrUpdateExtensionAuthentication(this.ExtensionUser.UserId, this.ExtensionUser.UserType, this.ExtensionName, loginAccount, d);
			// The flag is set only after the store call returns, so an exception from the store
			// leaves it unchanged.
			this.AuthenticationDataUpdated = true;
		}

		/// <summary>
		/// Retrieves authentication data from the server store.
		/// </summary>
		/// <param name="plugins">Preferred plugins.</param>
		/// <returns>The authentication data. May be null.</returns>
		public AuthenticationData RetrieveAuthenticationData(AuthenticationInfoCollection plugins)
		{
			var plugins1 = AuthenticationHelper.ConvertPluginInfos(plugins);
			Boolean tooNew;
			// The tooNew output is read into a local but does not affect the result.
			var data = this.ServerAccess.GetExtensionAuthenticationFromCache(this.ExtensionUser.UserId, this.ExtensionUser.UserType, this.ExtensionName, plugins1, true, out tooNew);
			return ToAuthenticationData(data);
		}

		/// <summary>
		/// Reads authentication data as the server keeps it.
		/// </summary>
		/// <param name="data">The data the server keeps. May be null.</param>
		/// <returns>The authentication data. May be null.</returns>
		internal static AuthenticationData ToAuthenticationData(ExtensionAuthenticationResponse data)
		{
			AuthenticationData authenticationData = null;
			if (data != null)
			{
				var d = new Dictionary<string, string>();
				// Only text values are read back, matching what UpdateAuthenticationData writes;
				// values of any other type are dropped.
				foreach (var v in data.Output.Where(nv => nv.Value.DataType == DataType.Text))
				{
					// If a name appears twice, the later value overwrites the earlier one.
					d[v.Name] = v.Value.Value.Text;
				}
				authenticationData = new AuthenticationData(data.ConfigurationName, new AuthenticationProperties(d));
			}
			// Null is returned when the store has no entry for this user and extension.
			return authenticationData;
		}
	}
}

#pragma warning restore CA1001 // Types that own disposable fields should be disposable
