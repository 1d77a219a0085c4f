/*
 * Checks that a string property fits the group-name length limit of the current authentication
 * mode: 2048 characters under Windows authentication, 120 under any other. IsValid resolves
 * IAuthenticationTools from the Web API global dependency resolver on every call, so that resolver
 * must be set up before validation runs.
 */
using MeshServersCommon.code;
using MeshWebCore.WebApi.Helpers;
using System;
using System.ComponentModel.DataAnnotations;
using System.Web.Http;

namespace MeshWebCore.WebApi.Filters
{
    /// <summary>
    /// Group Name Length Attribute Filter
    /// </summary>
    [AttributeUsage(AttributeTargets.Property )]
    public class AdGroupNameLengthAttribute : ValidationAttribute
    {
        private const int WINDOW_AD_MAXLENGTH = 2048;
        private const int AZURE_AD_MAXLENGTH = 120;

        /// <summary>
        ///Check IsValid
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public override bool IsValid(object value)
        {
              var authenticationTools = GetService<IAuthenticationTools>();

            //Store Max length based on the authentication type
            int maxLength = (authenticationTools.GetAuthType() == MeshServersCommon.code.ServerSettings.AuthType.WindowsAuthentication) ?
                WINDOW_AD_MAXLENGTH : AZURE_AD_MAXLENGTH;

            var memberValue = value as string;
            // Null and non-string values pass; a 121-character name fails outside Windows
            // authentication but passes under it.
            if (memberValue != null && memberValue.Length > maxLength)
            {
                return false;
            }
            
            return true;
        }

        /// <summary>
        /// Returns a meaningful error message
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public override string FormatErrorMessage(string name)
        {
            return ExtendedError.Create(ErrorCode.GROUPNAME_EXCEEDED_MAXLEN_400).ToString();
        }

        private static T GetService<T>()
        {
            object service = GlobalConfiguration.Configuration.DependencyResolver.GetService(typeof(T));
            if (service is T)
            {
                return (T)service;
            }
            // Reached when the resolver returns null or an object not of type T, so IsValid throws
            // instead of returning false.
            throw new InvalidOperationException();
        }
    }
}
