/*
 * Accepts an endpoint ID only when EmaUtils.HexToByteArray turns its string form into a non-null
 * byte array; a null result or any exception counts as invalid.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using MeshServersCommon.code;

namespace MeshWebCore.WebApi.Filters
{
    /// <summary>
    /// Attribute classto validate endpointId.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property | AttributeTargets.Parameter, AllowMultiple = false)]
    public sealed class ValidEndpointAttribute : ValidationAttribute
    {
        /// <summary>
        /// Checks whether the EndpointId is valid.
        /// </summary>
        /// <param name="value">Value passed as an EndpointId.</param>
        /// <returns></returns>
        public override bool IsValid(object value)
        {
            EmaUtils emautils = new EmaUtils();

            try
            {
                // A null value makes ToString throw here, so the catch below reports null as
                // invalid rather than letting it pass.
                if (emautils.HexToByteArray(value.ToString()) == null)
                {
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        public override string FormatErrorMessage(string name)
        {
            // Fills placeholder {0} of ErrorMessageString with the member name.
            return string.Format(CultureInfo.CurrentCulture, ErrorMessageString, name);
        }
    }
}
