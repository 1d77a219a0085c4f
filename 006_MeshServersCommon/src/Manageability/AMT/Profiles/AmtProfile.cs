using MeshServersCommon.code;
using MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;

namespace MeshServersCommon.Manageability.AMT.Profiles
{
  /// <summary>
  /// Represents an AMT Profile intended to manage devices
  /// on behalf an Intel® AMT 11 mini board.
  /// </summary>
  [DataContract]
  public class AMTProfile : Configuration
  {

    /// <summary>
    /// GetVersion returns this value to identify the profile format.
    /// </summary>
    private const float VersionNumber = 1.0f;

    #region PropertyBackingFields
    private Power _powerSettings = null;
    private ManagementInterfaces _managementInterfacesSettings = null;
    private FQDNSettings _FQDNSettings = null;
    private IPSettings _ipSettings = null;
    private WiFiConnection _wiFiConnection = null;
    private Wired802_1X _wired802_1X = null;
    private CIRASettings _ciraSettings = null;
    #endregion

    /// <summary>
    /// TenantID. Matching key to the Profile's Tenant.
    /// </summary>
    [DataMember]
    public Guid TenantId { get; set; }

    /// <summary>
    /// A unique identifier for the profile associated with the tenant.
    /// </summary>
    [DataMember]
    public int ProfileId { get; set; }

    /// <summary>
    /// A user defined name for the profile.
    /// </summary>
    [DataMember]
    public string Name { get; set; }

    /// <summary>
    /// Describes the profile and it purpose.
    /// </summary>
    [DataMember]
    public string Description { get; set; }

    /// <summary>
    /// Class that holds all the settings associated to a
    /// AMT profile power state
    /// </summary>
    [DataMember]
    public Power PowerPackageSettings
    {
      get
      {
        return _powerSettings;
      }

      set
      {
        // Null is accepted and clears the setting, as in the CIRA setter, so a stored profile
        // without it can be read back.
        var validationResult = value?.Validate();
        if (validationResult?.Success == false)
        {
          // ArgumentException's first parameter is the message, so "value" becomes the message and
          // the detail text is reported as the parameter name.
          throw new ArgumentException("value", "PowerPackageSettings: " + validationResult.Message);
        }
        _powerSettings = value;
      }
    }

    /// <summary>
    /// Represents if the profile is visible for users with delegated role profiles.
    /// </summary>
    [DataMember]
    public bool IsVisible { get; set; }

    /// <summary>
    /// Represents if the profile can be edited by users after 
    /// being created.
    /// </summary>
    [DataMember]
    public bool IsEditable { get; set; }

    /// <summary>
    /// Represents the management interface configuration of a provisioned 
    /// AMT device.
    /// </summary>
    [DataMember]
    public ManagementInterfaces ManagementInterfacesSettings
    {
      get { return _managementInterfacesSettings; }
      set
      {
        var validationResult = value?.Validate();
        if (validationResult?.Success == false)
        {
          throw new ArgumentException("value", "ManagementInterfacesSettings : " + validationResult.Message);
        }
        _managementInterfacesSettings = value;
      }
    }

    /// <summary>
    /// FQDN configuration settings to be apply into a provisioned device.
    /// </summary>
    [DataMember]
    public FQDNSettings FqdnSettings
    {
      get { return _FQDNSettings; }
      set
      {
        var validationResult = value?.Validate();
        if (validationResult?.Success == false)
        {
          throw new ArgumentException("value", "FqdnSettings : " + validationResult.Message);
        }
        _FQDNSettings = value;
      }
    }

    /// <summary>
    /// Holds the IP settings of a provisioned device.
    /// </summary>
    [DataMember]
    public IPSettings IpSettings
    {
      get { return _ipSettings; }
      set
      {
        var validationResult = value?.Validate();
        if (validationResult?.Success == false)
        {
          throw new ArgumentException("value", "IpSettings : " + validationResult.Message);
        }
        _ipSettings = value;
      }
    }

    /// <summary>
    /// Holds the settings associated to the Wifi configuration.
    /// </summary>
    [DataMember]
    public WiFiConnection WiFiConnectionSettings
    {
      get
      {
        return _wiFiConnection;
      }

      set
      {
        var validationResult = value?.Validate();
        if (validationResult?.Success == false)
        {
          throw new ArgumentException("value", "WiFiConnectionSettings : " + validationResult.Message);
        }
        _wiFiConnection = value;
      }
    }

    /// <summary>
    /// Holds the settings associated to the hardware 802.1X support in AMT.
    /// In order to Connect to mesh, you must have configured a WiFi cookie with an incoming network configured, 
    /// route back to the mesh as an outgoing network, and a link type of wired or wired/wireless
    /// </summary>
    [DataMember]
    public Wired802_1X Wired802_1XSettings
    {
      get
      {
        return _wired802_1X;
      }

      set
      {
        // A null value is ignored and the previous setting is kept, so this setting cannot be
        // cleared.
        if (value != null)
        {
          var result = value.Validate();

          // This validation returns a status enum, not an OperationResult; anything but OK
          // is rejected with its mapped text.
          if (result != _802_1Setup.ValidationStatus.OK)
          {
            throw new ArgumentException("value", "Wired802_1XSettings : " + _802_1Setup.ValidationStatusStr[result]);
          }

          _wired802_1X = value;
        }
      }
    }

    /// <summary>
    /// Holds the settings belonging to the CIRA configuration.
    /// </summary>
    [DataMember]
    public CIRASettings CIRASettings
    {
      get
      {
        return _ciraSettings;
      }

      set
      {
        if (value != null)
        {
          var result = value.Validate();
          if (result.Success == false)
          {
            throw new ArgumentException("value", "CIRASettings : " + result.Message);
          }
        }

        // Null is accepted and clears the setting.
        _ciraSettings = value;
      }
    }

    [DataMember]
    public Globals.AmtTlsSetup TlsAuthType { get; set; }

    /// <summary>
    /// Points to a proxy configuration list that will be added to the device.
    /// </summary>
    [DataMember]
    public List<MeshServersCommon.code.Manageability.AMT.Profiles.ConfigurationItems.Proxy> Proxies { get; set; }
    /// <summary>
    /// New profiles start with no TLS until a setup type is chosen.
    /// </summary>
    public AMTProfile()
    {
      TlsAuthType = Globals.AmtTlsSetup.NoTLS;
    }
    /// <inheritdoc/>
    public override OperationResult Validate()
    {
      OperationResult result = new OperationResult() { Success = true };

      List<string> errors = new List<string>();
      // If power or WiFi settings are null, the NullReferenceException message is recorded as an
      // error instead of ending validation.
      try
      {
        // Power only in S0 conflicts with WiFi enabled in S0 through S5.
        if (PowerPackageSettings.PowerActiveOn == PowerPackageActiveState.OnInS0 &&
          WiFiConnectionSettings.WiFiEnabledInPowerState == WiFiConnection.WirelessEnabledInPowerState.S0_S5)
        {
          errors.Add($"Incompatible PowerPackageSettings and WiFiConnectionSettings, please review enabled power states");
        }
      }
      catch (Exception e)
      {
        errors.Add(e.Message);
      }

      if (CIRASettings != null)
      {
        OperationResult ciraOperationResult = CIRASettings.Validate();
        if (!ciraOperationResult.Success)
        {
          errors.Add(ciraOperationResult.Message);
        }
      }

      //Check any error messages and return.
      if (errors.Any())
      {
        result.Success = false;
        // On failure Result holds the list of error strings, and Message is left unset.
        result.Result = errors; // will contain a descriptive list of the errors

        // The built string is not used outside this block.
        StringBuilder errorLogString = new StringBuilder();
        foreach (string error in errors)
        {
          errorLogString.AppendLine($"PowerPackageSettings : {error}");
        }
      }
      return result;
    }

    public override float GetVersion()
    {
      return VersionNumber;
    }
  }
}
