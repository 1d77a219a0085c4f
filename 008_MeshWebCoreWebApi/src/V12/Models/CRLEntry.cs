/*
 * Defines a certificate revocation list entry whose serial number and reason code are checked by
 * two custom validation attributes. Each attribute reports a failure by overwriting its own
 * ErrorMessage before it returns false. Each returns true for null and leaves missing values to
 * Required.
 */
namespace MeshWebCore.WebApi.V12.Models
{
    using Newtonsoft.Json;
    using System;
    using System.ComponentModel.DataAnnotations;
    using System.Text.RegularExpressions;
    /// <summary>
    /// Certificate Revocation List entry
    /// </summary>
    public class CRLEntry
    {
        [Required]
        [ValidSerialNumber]
        [JsonProperty("serialNumber")]
        public string SerialNumber { get; set; }

        /// <summary>
        /// Reason for adding this to the CRL
        /// </summary>
        [Required]
        [ValidReasonCode]
        [JsonProperty("reasonCode")]
        public int ReasonCode { get; set; }
    }

    /// <summary>
    /// Needs at least 40 characters, all of them hex digits. There is no upper length limit.
    /// </summary>
    public class ValidSerialNumber : ValidationAttribute
    {
        public override bool IsValid(object value)
        {
            try
            {
                if (value != null)
                {
                    // Example: a 39-character hex string fails here, while 40 or more hex
                    // characters pass both checks.
                    if (value.ToString().Length < 40)
                    {
                        this.ErrorMessage = "SerialNumber should atleast have 40 characters";
                        return false;
                    }

                    if (!Regex.IsMatch(value.ToString(), "^[0-9a-fA-F]+$")) //regex for hex digits
                    {
                        this.ErrorMessage = "SerialNumber should be a valid Hex format";
                        return false;
                    }
                }
                return true;
            }
            catch (Exception e) // for invalid serial numbers
            {
                // Any exception thrown during the checks becomes the reported error message.
                this.ErrorMessage = e.Message;
                return false;
            }
        }
    }
    /// <summary>
    /// Parses the value as an int and accepts only RFC 5280 reason codes.
    /// </summary>
    public class ValidReasonCode : ValidationAttribute
    {
        public override bool IsValid(object value)
        {
            try
            {
                if (value != null)
                {
                    // Parses the value's text. Text that is not an int throws, and the catch
                    // reports the exception's message.
                    int code = int.Parse(value.ToString());
                    // Example: 0 to 6 and 8 to 10 pass; 7, -1 and 11 fail.
                    if (code == 7 || code < 0 || code > 10)//RFC 5280 : CRLReason ::= ENUMERATED {7 is excluded}
                    {
                        this.ErrorMessage = "Invalid reason code. It should be between 0 & 10, excluding 7.";
                        return false;
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                this.ErrorMessage = e.Message;
                return false;
            }
        }
    }
}
