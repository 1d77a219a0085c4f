using MeshServersCommon.code;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;

namespace MeshServersCommon.Manageability.AMT.Provision
{
  public class AMTProvision
  {
    private const string sp_SelectProvisioningRecord = "[dbo].[IntelAmtSetup_SelectProvisioningRecord]";


    /// <summary>
    /// Decrypt the AMT profile password
    /// </summary>
    /// <param name="value"></param>
    /// <returns></returns>
    public static String DecryptPassword(String value)
    {
      IAesGcmEncryption encryptionEngine = new AesGcmEncryption();
      // The same static key decrypts every stored profile password.
      string decrypted = encryptionEngine.Decrypt(value, AesGcmKey.Key.gcmkey);
      return decrypted;
    }

    /// <summary>
    /// Convert a settings string into a Collection object
    /// </summary>
    /// <param name="settings"></param>
    /// <returns></returns>
    public static Hashtable ParseSettings(string settings)
    {
      Hashtable kvp = new Hashtable();
      // Null or empty input gives an empty table rather than an error.
      if (settings == null || settings.Length == 0) return kvp;
      // Settings are separated by carriage returns only, so a trailing line feed stays in the
      // value.
      foreach (string setting in settings.Split('\r'))
      {
        int splitLocation = setting.IndexOf('=');
        // The index must be greater than 1, so keys of one character, and lines starting with '=',
        // are skipped.
        if (splitLocation > 1)
        {
          // Keys are upper-cased so lookups such as "AP" and "TL" ignore case; a later duplicate
          // key overwrites an earlier one.
          string key = setting.Substring(0, splitLocation).ToUpper();
          string val = setting.Substring(splitLocation + 1);
          kvp[key] = val;
        }
      }
      return kvp;
    }

    /// <summary>
    /// Retrives AMT agent record from the database
    /// </summary>
    /// <param name="PID"></param>
    /// <param name="endpoint"></param>
    /// <param name="state"></param>
    /// <param name="profile"></param>
    /// <param name="userid"></param>
    /// <param name="helloAddr"></param>
    /// <returns>True if record is found</returns>
    public static bool GetAmtProvisioningRecord(
      ref string PID,
      byte[] endpoint,
      out AmtProvisioningKeyState state,
      out string profile,
      out Guid userid,
      out string helloAddr)
    {
      return GetAmtProvisioningRecord(ref PID, endpoint, out state, out profile, out userid, out helloAddr, out _, out _, out _);
    }

    /// <summary>
    /// Retrives AMT agent record from the database, with its AMT profile, MEBx password state and
    /// random admin password flag
    /// </summary>
    /// <returns>True if record is found</returns>
    public static bool GetAmtProvisioningRecord(
      ref string PID,
      byte[] endpoint,
      out AmtProvisioningKeyState state,
      out string profile,
      out Guid userid,
      out string helloAddr,
      out int? profileId,
      out short? mebxPasswordState,
      out bool? isAdminPasswordRandom)
    {
      state = AmtProvisioningKeyState.Creation;
      profileId = null;
      mebxPasswordState = null;
      isAdminPasswordRandom = null;
      profile = "";
      userid = Guid.Empty;
      helloAddr = null;
      // Filter 0 searches by both PID and endpoint, 1 by endpoint only, and 2 by PID only; if both
      // are null it stays 0.
      int filter = 0;

      if (PID != null && endpoint != null)
      {
        filter = 0;

      }
      else if (PID == null && endpoint != null)
      {
        filter = 1;

      }
      else if (PID != null && endpoint == null)
      {
        filter = 2;
      }

      try
      {
        List<SqlParameter> LCSqlParameterList = new List<SqlParameter>();

        LCSqlParameterList.Add(new SqlParameter("@Filter", filter));// whether to search by PID, endpoint or both

        //send the PID as empty if it is null
        if (PID != null)
        {
          // Dashes are stripped so PIDs with or without separators match the same record.
          LCSqlParameterList.Add(new SqlParameter("@PId", PID.Replace("-", "")));
        }
        else
        {
          LCSqlParameterList.Add(new SqlParameter("@PId", string.Empty));
        }

        //send the nodeId as empty array if it is null
        if (endpoint != null)
        {
          LCSqlParameterList.Add(new SqlParameter("@NodeId", endpoint));

        }
        else
        {
          // An empty byte array stands for no endpoint, because the parameter is always sent.
          LCSqlParameterList.Add(new SqlParameter("@NodeId", new List<byte>().ToArray()));
        }

        var table = DBCore.ExecuteDataTableSql(sp_SelectProvisioningRecord, null, LCSqlParameterList);
        // Only the first row is read if several match.
        if (table == null || table.Rows.Count == 0) return false;

        profile = table.Rows[0]["Profile"].ToString();
        state = (AmtProvisioningKeyState)(Int16)table.Rows[0]["State"];
        userid = (Guid)table.Rows[0]["UserId"];

        if (table.Rows[0]["LastHelloAddress"] != System.DBNull.Value)
        {
          helloAddr = table.Rows[0]["LastHelloAddress"].ToString();
        }

        profileId = table.Rows[0]["ProfileId"] as int?;
        mebxPasswordState = table.Rows[0]["MebxPasswordState"] as short?;
        isAdminPasswordRandom = table.Rows[0]["IsAdminPasswordRandom"] as bool?;

        // The PID from the record is written back through the ref parameter, so a call made by
        // endpoint alone learns the PID.
        PID = table.Rows[0]["PID"].ToString();
        return true;
      }
      catch (Exception)
      {
        // Any database or cast error is reported as not found.
        return false;
      }
    }

    /// <summary>
    /// Retrives node username and password from the database
    /// </summary>
    /// <param name="endpoint"></param>
    /// <returns>A string containing username and password separated by a comma</returns>
    public static string GetAmtUserInfo(byte[] endpoint)
    {
      string result;
      try
      {
        // Get the AMT provisioning record for this node
        string PID = null;
        AmtProvisioningKeyState state;
        string profile, helloAddr;
        Guid userid;
        if (GetAmtProvisioningRecord(ref PID, endpoint, out state, out profile, out userid, out helloAddr) == false)
          return string.Empty;

        // Credentials are given out only for records in Completed or PendingAgentPush state.
        if (state != AmtProvisioningKeyState.Completed && state != AmtProvisioningKeyState.PendingAgentPush)
          return string.Empty;

        // Decrypt the AMT password
        Hashtable H = ParseSettings(profile);
        // A missing "TL" value leaves an empty part after the comma; the caller then still gets
        // two parts.
        result = AMTProvision.DecryptPassword((string)H["AP"]) + ',' + H["TL"]?.ToString();
      }
      catch (Exception)
      {
        return string.Empty;
      }
      return result;
    }

    /// <summary>
    /// Retrives a routing cookie string 
    /// </summary>
    /// <param name="endpoint"></param>
    /// <param name="username"></param>
    /// <param name="oob"></param>
    /// <param name="key"></param>
    /// <param name="ajaxcookie"></param>
    /// <returns></returns>
    public static string GetAmtRoutingCookie(MeshInterface.NodeInfoBlock endpoint, string username,
      bool oob, string key, string ajaxcookie)
    {
      try
      {
        RoutingCookie rcookie = new RoutingCookie();
        rcookie.hostname = endpoint.ComputerInfo.Name;
        rcookie.nodeid = endpoint.NodeID;
        // 16993 is used with TLS and 16992 without.
        rcookie.port = endpoint.MeInfo.TlsEnabled ? (ushort)16993 : (ushort)16992;
        rcookie.tls = endpoint.MeInfo.TlsEnabled;
        rcookie.oob = oob;
        rcookie.username = username;

        // Get the AMT provision record
        string cookieusernameandpass = GetAmtUserInfo(endpoint.NodeID);

        if (string.IsNullOrEmpty(cookieusernameandpass)) return string.Empty;

        // Split username and pass
        string[] userInfo = cookieusernameandpass.Split(',');
        // A password containing a comma splits into more than two parts and the cookie is refused.
        if (userInfo.Length != 2) return string.Empty;

        rcookie.AddExtra(RoutingCookie.RoutingCookieExtraTypes.Protocol, "HTTP"); // Specify that we are using HTTP digest.

        // The username sent is always "admin"; the stored "TL" part is not used here.
        rcookie.AddExtra(RoutingCookie.RoutingCookieExtraTypes.Username, "admin"); // Need to do it this way because "admin" on version 2.7.5 firmware (and 8.0.60 HAS to be here)
        rcookie.AddExtra(RoutingCookie.RoutingCookieExtraTypes.Password, userInfo[0]); // Need to do it this way because "admin" on version 2.7.5 firmware (and 8.0.60 HAS to be here)


        // Every failure inside returns an empty string, so callers cannot tell a missing record
        // from an encoding error.
        return RoutingCookie.EncodeRoutingCookie(key, rcookie, ajaxcookie);
      }
      catch (Exception)
      {
        return string.Empty;
      }
    }
  }
}
