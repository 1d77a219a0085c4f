/*
 * Wires the OWIN pipeline at startup. Configuration first registers a per-context MeshDbContext,
 * MeshUserManager and MeshRoleManager; this lets MeshRoleManager.Create read the MeshDbContext
 * from the same OWIN context. ConfigureAuth then adds SAML sign-in when the settings call for it,
 * and always adds OAuth bearer tokens. GetSamlAuthConfigurationValues also copies the web server
 * settings into WebApiGlobalConfiguration.Singleton before deciding whether SAML applies.
 */
using System;
using System.Configuration;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.Owin;
using MeshServersCommon;
using MeshServersCommon.code;
using MeshWebCore.Common;
using MeshWebCore.Identity;
using MeshWebCore.Identity.Context;
using MeshWebCore.Identity.Managers;
using MeshWebCore.WebApi;
using MeshWebCore.WebApi.Helpers;
using Microsoft.Owin;
using Microsoft.Owin.Security.Cookies;
using Microsoft.Owin.Security.OAuth;
using Owin;
using Sustainsys.Saml2;
using Sustainsys.Saml2.Metadata;
using Sustainsys.Saml2.Owin;
using Sustainsys.Saml2.WebSso;
using MeshWebCore.WebApi.Providers;
using MeshWebCore.WebApi.Models.Repositories;
using Sustainsys.Saml2.Configuration;

namespace MeshWebCore.Identity
{
	public class Startup
	{
		/// <summary>
		/// Set by ConfigureAuth and read statically elsewhere.
		/// </summary>
		public static OAuthAuthorizationServerOptions OAuthOptions { get; private set; }
		public static string PublicClientId { get; private set; }

		public void ConfigureAuth(IAppBuilder app)
		{
			ConfigureSamlAuth(app);

			// AccessTokenTimeToLive is taken as seconds; for example, 3600 gives one-hour bearer
			// tokens.
			var accessLifeSpan = TimeSpan.FromSeconds(WebApiGlobalConfiguration.Singleton.AccessTokenTimeToLive);
			PublicClientId = "self";

			// Tokens are issued at /api/token. With AllowInsecureHttp false, token requests over
			// plain HTTP are refused.
			OAuthOptions = new OAuthAuthorizationServerOptions
			{
				TokenEndpointPath = new PathString("/api/token"),
				Provider = new ApplicationOAuthProvider(PublicClientId),
				AccessTokenExpireTimeSpan = accessLifeSpan,
				AllowInsecureHttp = false
			};

			app.UseOAuthBearerTokens(OAuthOptions);
		}

		private void ConfigureSamlAuth(IAppBuilder app)
		{
			// Sets up the backend logger before the first log call below.
			BackendLogger.SetupBackendLogger();
			MeshLogger.Log(MeshLogger.Message.Information, "Configuring OWIN middleware for SAML authentication.", "", "", 1, null);

			// Called outside the try below, so the exception thrown for null web server settings
			// escapes and aborts Configuration.
			var (shouldConfigureSamlAuth,
				baseUrl,
				spEntityId,
				spReturnUrl,
				idpEntityId,
				idpMetadataUrl) = GetSamlAuthConfigurationValues();

			// Non-SAML auth types and incomplete IdP settings skip all cookie and SAML middleware.
			if (!shouldConfigureSamlAuth) return;

			MeshLogger.Log(MeshLogger.Message.Information, $"baseUrl: {baseUrl}", "", "", 1, null);
			MeshLogger.Log(MeshLogger.Message.Information, $"spEntityId: {spEntityId}", "", "", 1, null);
			MeshLogger.Log(MeshLogger.Message.Information, $"spReturnUrl: {spReturnUrl}", "", "", 1, null);
			MeshLogger.Log(MeshLogger.Message.Information, $"idpEntityId: {idpEntityId}", "", "", 1, null);
			MeshLogger.Log(MeshLogger.Message.Information, $"idpMetadataUrl: {idpMetadataUrl}", "", "", 1, null);
			MeshLogger.Log(MeshLogger.Message.Information, "Setting up OWIN middleware for SAML authentication.", "", "", 1, null);
			try
			{
				// SameSite None lets the cookie accompany the cross-site post back from the
				// identity provider. Browsers reject SameSite=None cookies unless they are Secure,
				// hence CookieSecure Always.
				app.UseCookieAuthentication(new CookieAuthenticationOptions
				{
					AuthenticationType = DefaultAuthenticationTypes.ApplicationCookie,
					CookieSameSite = SameSiteMode.None,
					CookieSecure = CookieSecureOption.Always,
					CookieHttpOnly = true
				});
				// Besides adding the external cookie, this makes it the default sign-in type,
				// which the SAML middleware added below signs into.
				app.UseExternalSignInCookie(DefaultAuthenticationTypes.ExternalCookie);

				// The false argument keeps the options from loading settings from the
				// configuration file, so only the values set here apply.
				var samlOptions = new Saml2AuthenticationOptions(false)
				{
					SPOptions = new SPOptions
					{
						EntityId = new EntityId(spEntityId),
						ReturnUrl = new Uri(spReturnUrl),
						PublicOrigin = new Uri(baseUrl)
					}
				};

				// Metadata is fetched from idpMetadataUrl, requests go out by HTTP redirect, and
				// responses the SP did not request are refused.
				var idp = new IdentityProvider(new EntityId(idpEntityId), samlOptions.SPOptions)
				{
					AllowUnsolicitedAuthnResponse = false,
					Binding = Saml2BindingType.HttpRedirect,
					MetadataLocation = idpMetadataUrl,
					LoadMetadata = true,
				};
				samlOptions.IdentityProviders.Add(idp);

				app.UseSaml2Authentication(samlOptions);

				MeshLogger.Log(MeshLogger.Message.Information, "OWIN middleware for SAML authentication has been set up successfully.", "", "", 1, null);

			}
			catch (Exception ex)
			{
				// Setup errors are logged and swallowed, so the app still starts; any middleware
				// added before the failing step stays registered.
				MeshLogger.Log(MeshLogger.Message.Exception, $"Failed to set up OWIN middleware for SAML authentication: {ex}", "", "", 1, null);
			}
		}

		/// <summary>
		/// Returns a flag plus the five SAML values. The flag is false, with empty strings, for any
		/// auth type other than SamlAuthentication, or when the IdP entity id or metadata URL is
		/// empty.
		/// </summary>
		private static (bool shouldConfigureSamlAuth,
				 string baseUrl,
				 string spEntityId,
				 string spReturnUrl,
				 string idpEntityId,
				 string idpMetadataUrl) GetSamlAuthConfigurationValues()
		{
			var authTools = new AuthenticationTools();
			var authType = authTools.GetAuthType(out MeshServersCommon.code.ServerSettings.WebServerSettings webServerSettings);
			
			if (webServerSettings == null) 
			{
				throw new ArgumentNullException(nameof(webServerSettings), "Web server settings cannot be null.");
			}

			// Stored on the singleton before the auth-type check, so it is set for every auth
			// type.
			WebApiGlobalConfiguration.Singleton.WebServerSettings = webServerSettings;
			if (authType != MeshServersCommon.code.ServerSettings.AuthType.SamlAuthentication)
			{
				MeshLogger.Log(MeshLogger.Message.Information, $"OWIN middleware is not needed for the current auth type: {authType}", "", "", 1, null);
				return (false, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty);
			}

			(string spEntityId, string spReturnUrl, string baseUrl) = authTools.GetSamlUris(webServerSettings.AjaxServerHost);
			var idpEntityId = webServerSettings.SamlIdpEntityId;
			var idpMetadataUrl = webServerSettings.SamlIdpMetadataUrl;

			if (string.IsNullOrEmpty(idpEntityId) || string.IsNullOrEmpty(idpMetadataUrl))
			{
				MeshLogger.Log(MeshLogger.Message.Information, "SAML configuration is not set up in web server settings yet. Skipping OWIN middleware setup.", "", "", 1, null);
				return (false, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty);
			}

			return (true, baseUrl, spEntityId, spReturnUrl, idpEntityId, idpMetadataUrl);
		}

		/// <summary>
		/// Registration order matters: the DbContext factory must come before the managers, because
		/// MeshRoleManager.Create reads the context from the OWIN context.
		/// </summary>
		public void Configuration(IAppBuilder app)
		{
			// The connection string is read once here and captured by the lambda for every
			// per-context MeshDbContext.
			var connectionString = DBCore.GetDbConnectionString();
			app.CreatePerOwinContext(() => MeshDbContext.Create(connectionString));
			app.CreatePerOwinContext<MeshUserManager>(MeshUserManager.Create);
			app.CreatePerOwinContext<MeshRoleManager>(MeshRoleManager.Create);

			ConfigureAuth(app);
		}
	}
}
