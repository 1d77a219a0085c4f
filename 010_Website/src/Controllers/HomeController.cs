/*
 * Builds the home page's view model from the application's appSettings and renders it through
 * Index. Every setting is read through GetAppSetting, which turns a missing or empty value into
 * null so that GetIndexModel can fill in fallback text or a default. The API and token paths are
 * fixed, built from constants rather than configuration. The authentication mode is parsed from a
 * setting, and anonymous is used when that fails.
 */
using System;
using System.Configuration;
using System.Text.RegularExpressions;
using System.Web.Mvc;
using MeshServersCommon.code;
using Website.Models;

namespace Website.Controllers
{
    public class HomeController : Controller
    {
        private const string Name2 = "name2";
        private const string EmaVersion = "meshversion";
        private const string EmaVersionError = "No EMAVersion found.";
        private const string AjaxServerHost = "ajaxserverhost";
        private const string AjaxServerHostError = "No Ajax server host found.";
        private const string StorageType = "frontendstoragetype";
        private const string LocalStorage = "localStorage";
        private const string ApiVersion = "latest";
        private const string ApiPathHead = "api";
        private const string ApiPathToken = "token";

        public ActionResult Index()
        {
            return View(GetIndexModel());
        }

        public IndexModel GetIndexModel()
        {
            // GetAppSetting has already stripped parentheses from this value, and it is trimmed
            // below; a missing value becomes an empty server name rather than null.
            var name2 = GetAppSetting(Name2);

            // Missing settings get visible error text for the two version and host fields, but a
            // working default of localStorage for the storage type.
            var model = new IndexModel
            {
                AuthMode = GetAuthenticationMode(),
                ApiUrl = GetApiUrl(),
                ApiVersion = ApiVersion,
                TokenUrl = GetTokenUrl(),
                ServerName = string.IsNullOrEmpty(name2) ? string.Empty : name2.Trim(),
                EMAVersion = GetAppSetting(EmaVersion) ?? EmaVersionError,
                AjaxServerHost = GetAppSetting(AjaxServerHost) ?? AjaxServerHostError,
                EMAFrontEndStorageType = GetAppSetting(StorageType) ?? LocalStorage
            };

            return model;
        }

        /// <summary>
        /// Produces "api/latest/", with a trailing slash that the token path lacks.
        /// </summary>
        private static string GetApiUrl() => $"{ApiPathHead}/{ApiVersion}/"; // e.g. api/latest/
        private static string GetTokenUrl() => $"{ApiPathHead}/{ApiPathToken}"; // e.g. api/token

        private static MeshServersCommon.code.ServerSettings.AuthType GetAuthenticationMode()
        {
            // The key is "authtype"; parsing ignores case, and a missing setting reaches TryParse
            // as null, which fails.
            var enumStatus = Enum.TryParse(GetAppSetting("AuthType".ToLower()), true, out MeshServersCommon.code.ServerSettings.AuthType authMode);
            // Any value that does not parse falls back to anonymous instead of throwing.
            return enumStatus ? authMode : MeshServersCommon.code.ServerSettings.AuthType.anonymous;
        }

        private static string GetAppSetting(string settingName)
        {
            var setting = ConfigurationManager.AppSettings[settingName];
            // An empty string is treated the same as an absent key, so the callers' null fallbacks
            // cover both.
            if (string.IsNullOrEmpty(setting))
            {
                return null;
            }

            // Remove parentheses, in case the name is within parentheses:
            if (settingName.Equals(Name2))
            {
                // Removes every parenthesis anywhere in the value, not only enclosing ones:
                // "a(b)c" becomes "abc".
                setting = Regex.Replace(setting, "[()]", "");
            }

            return setting;
        }
    }
}
