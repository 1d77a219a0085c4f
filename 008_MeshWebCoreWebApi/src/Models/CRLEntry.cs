/*
 * Describes one certificate revocation list entry, made of a serial number and a reason code, and
 * defines the two validation attributes that check them. Each attribute lets null pass and stores
 * the reason for a failure in its own ErrorMessage.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace MeshWebCore.WebApi.Models
{
    public class CRLEntry
    {
        [Required]
        [ValidSerialNumber]
        [JsonProperty("serialNumber")]
        public string SerialNumber { get; set; }

        [Required]
        [ValidReasonCode]
        [JsonProperty("reasonCode")]
        public int ReasonCode { get; set; }
    }

    public class ValidSerialNumber: ValidationAttribute
    {
        /// <summary>
        /// Length is checked before content: "0A1B" fails for being under 40 characters, and a
        /// 40-character string containing "g" fails the hex check.
        /// </summary>
        public override bool IsValid(object value)
        {
            try
            {
                if (value != null)
                {
                    if(value.ToString().Length <40)
                    {
                        this.ErrorMessage = "SerialNumber should atleast have 40 characters";
                        return false;
                    }

                    if (!Regex.IsMatch(value.ToString(), @"^[0-9a-fA-F]+$"))
                    {
                        this.ErrorMessage = "SerialNumber should be a valid Hex format";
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

    public class ValidReasonCode : ValidationAttribute
    {
        /// <summary>
        /// Parses the value's text, so a non-numeric input throws inside the try and its exception
        /// message becomes the error. Values 0 to 10 pass except 7; for example, 7 and 11 both
        /// fail.
        /// </summary>
        public override bool IsValid(object value)
        {
            try
            {
                if (value != null)
                {
                    var intValue = int.Parse(value.ToString());
                    if ((intValue < 0) || (intValue > 10) || intValue == 7)
                    {
                        this.ErrorMessage = "Invalid reason code. It should be between 0 & 10, excluding 7.";
                        return false;
                    }
                }
                return true;
                
            }
            catch (Exception ex)
            {
                this.ErrorMessage = ex.Message;
                return false;
            }
        }
    }
}
