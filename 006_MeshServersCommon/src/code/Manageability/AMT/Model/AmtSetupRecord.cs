/*
 * Holds one AMT setup record: a setup-method value in Pid, its state, timestamps, owning node and
 * user, its profile, and the options parsed from a carriage-return-separated key=value setup
 * string. ParseSetupString first resets every option to its default and then applies each line
 * through SetMemberBasedOnKeyValuePair, which decrypts the admin password with the AES-GCM service
 * given to the constructor. The profile column is a second key=value text; its update methods
 * rebuild it through a dictionary so that the UN, UP and AP keys each appear once. FixPps,
 * FixSetupMethod and CleanupSetupCiraSuffix normalize fields after loading.
 */
using MeshInterface;
using MeshServersCommon.Manageability.AMT.Profiles;
using MeshServersCommon.Manageability.AMT.Provision;
using Newtonsoft.Json;
using static MeshServersCommon.SoftwareManager;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;

namespace MeshServersCommon.code.Manageability.AMT.Model {
    [Serializable]
    public class AmtSetupRecord {
        /// <summary>
        /// Flags in the setup string are true only when the value is exactly "1"; any other text,
        /// including "true" or " 1", reads as false.
        /// </summary>
        private const string TrueStringValue = "1";
        private const string AmtAdminName = "admin";
        private const string KeySetupEmaAccount = "ma";
        private const string KeySetupCira = "cr";
        private const string KeySetupCiraSuffix = "cx";
        private const string KeySetupKvm = "kv";
        private const string KeySetupAdminName = "au";
        private const string KeySetupAdminEncryptedPw = "ap";
        /// <summary>
        /// ParseSetupString lowercases keys, so an "AP" line in a setup string matches the "ap"
        /// case and is decrypted as the admin password.
        /// </summary>
        private const string KeySetupAdminEncryptedPwInCapitalLetters = "AP";
        private const string KeySetupOtp = "otp";
        private const string KeySetupPps = "pps";
        private const string KeySetupDnsSuffix = "dnx";
        private const string KeySetupActivationCertThumbprint = "ach";
        private const string KeySetupCreationNodeSerial = "cs";
        private const string KeySetupAdminModeRequired = "amr";
        /// <summary>
        /// UN and UP are matched case-sensitively in the profile-column methods; if they pass
        /// through ParseSetupString they become "un" and "up", which match no case and are only
        /// traced.
        /// </summary>
        private const string KeySetupAmtUserName = "UN";
        private const string KeySetupEncryptedPassword = "UP";

        /// <summary>
        /// FixSetupMethod reformats only a Pid of exactly 8 characters, splitting it into two
        /// groups of 4.
        /// </summary>
        private const int SetupMethodLength = 8;
        private const int SetupMethodItemLength = 4;

        public enum AmtTlsSetup {
            NoTls = 0,
            TlsNoAuth,
            TlsRemoteAuth,
            TlsLocalAuth,
            TlsAuth
        }

        public enum EndpointAdoptionState {
            OwnedByEma = 0,
            CleanupNeeded,
            TlsSetupNeeded
        }

        private readonly IAesGcmEncryption _aesGcmEncryption;

        public string Pid { get; set; }
        public string Pps { get; set; }
        public AmtProvisioningKeyState State { get; set; }
        public DateTime GenTime { get; set; }
        public DateTime ChangeTime { get; set; }
        public int HelloRequests { get; set; }
        public int CompletedRequests { get; set; }
        public string ConfigurationProfile { get; set; }
        public byte[] NodeId { get; set; }
        public Guid UserId { get; set; }
        public string Username { get; set; }
        public bool SetupMesh { get; set; }
        public bool SetupCira { get; set; }
        public string[] SetupCiraSuffix { get; set; }
        public bool SetupKvm { get; set; }
        /// <summary>
        /// Credentials starts non-null, so ParseSetupString can set its user name and password
        /// without a null check.
        /// </summary>
        public NetworkCredential Credentials { get; set; } = new NetworkCredential();
        public string Otp { get; set; }
        public string DnsSuffix { get; set; }
        public string ActivationCertThumbprint { get; set; }
        public uint CreationNodeSerial { get; set; }
        public bool AdminModeRequired { get; set; }
        public AMTProfile AmtProfile { get; set; }
        public string ProfileColumn { get; set; }
        public bool IsAdminPasswordRandom { get; set; }
        public bool IsAdminPasswordChangeNeeded { get; set; }
        public EndpointAdoptionState AdoptionState { get; set; }

        /// <summary>
        /// Only identity, state and profile fields are set here; the setup options keep their type
        /// defaults until ParseSetupString runs, and the encryption service is used only to decrypt
        /// the admin password.
        /// </summary>
        public AmtSetupRecord(string setupMethod, AmtProvisioningKeyState state, DateTime genTime, DateTime changeTime,
            byte[] endpointId, Guid uId, string uName, AMTProfile profile, IAesGcmEncryption aesGcmEncryption,
            string profileColumn) {
            Pid = setupMethod;
            State = state;
            GenTime = genTime;
            ChangeTime = changeTime;
            NodeId = endpointId;
            UserId = uId;
            Username = uName;
            AmtProfile = profile;
            Pps = null; // Zero PPS value.
            HelloRequests = 0;
            CompletedRequests = 0;
            ProfileColumn = profileColumn;
            _aesGcmEncryption = aesGcmEncryption;
        }

        /// <summary>
        /// Writes one CRLF-ended line per field and one line per CIRA suffix; Credentials and Otp
        /// are not included in the text.
        /// </summary>
        public override string ToString() {
            System.Text.StringBuilder sb = MeshUtils.GetStringBuilder();
            sb.AppendFormat("PID = {0}\r\n", Pid);
            sb.AppendFormat("PPS = {0}\r\n", Pps);
            sb.AppendFormat("State = {0}\r\n", State.ToString());
            sb.AppendFormat("GenTime = {0}\r\n", GenTime.ToString(CultureInfo.InvariantCulture));
            sb.AppendFormat("ChangeTime = {0}\r\n", ChangeTime.ToString(CultureInfo.InvariantCulture));
            sb.AppendFormat("HelloRequests = {0}\r\n", HelloRequests);
            sb.AppendFormat("CompletedRequests = {0}\r\n", CompletedRequests);
            sb.AppendFormat("ConfigurationProfile = {0}\r\n", ConfigurationProfile);
            sb.AppendFormat("NodeId = {0}\r\n", MeshUtils.BytesToHex(NodeId));
            sb.AppendFormat("UserId = {0}\r\n", UserId.ToString());
            sb.AppendFormat("Username = {0}\r\n", Username);
            sb.AppendFormat("SetupMesh = {0}\r\n", SetupMesh);
            sb.AppendFormat("SetupCira = {0}\r\n", SetupCira);
            if (SetupCiraSuffix != null) {
                foreach (string suffix in SetupCiraSuffix) {
                    sb.AppendFormat("SetupCiraSuffix = {0}\r\n", suffix);
                }
            }
            sb.AppendFormat("SetupKVM = {0}\r\n", SetupKvm);
            sb.AppendFormat("DNSSuffix = {0}\r\n", DnsSuffix);
            sb.AppendFormat("ActivationCertThumbprint = {0}\r\n", ActivationCertThumbprint);
            sb.AppendFormat("CreationNodeSerial = {0}\r\n", CreationNodeSerial);
            sb.AppendFormat("AdminModeRequired = {0}\r\n", AdminModeRequired);
            sb.AppendFormat("IsAdminPasswordRandom  = {0}\r\n", IsAdminPasswordRandom);
            string value = sb.ToString();
            // The builder comes from a pool through GetStringBuilder, so it is returned only after
            // its text has been copied out.
            MeshUtils.RecycleStringBuilder(sb);
            return value;
        }

        /// <summary>
        /// Resets every option first, so keys missing from the new string fall back to their
        /// defaults instead of keeping earlier values. A null or blank string leaves only those
        /// defaults, with "admin" as the user name.
        /// </summary>
        public void ParseSetupString(string setup) {
            SetupMesh = false;
            SetupCira = false;
            SetupCiraSuffix = null;
            SetupKvm = false;
            Credentials.UserName = AmtAdminName;
            Credentials.Password = string.Empty;
            Otp = null;
            DnsSuffix = null;
            ActivationCertThumbprint = null;
            // Stays uint.MaxValue unless a "cs" line holds a value that parses as an unsigned
            // integer.
            CreationNodeSerial = uint.MaxValue;
            AdminModeRequired = false;
            if (string.IsNullOrWhiteSpace(setup)) {
                return;
            }

            // Both CRLF and a bare CR separate entries, so "pps=x\r\nma=1\rkv=1" gives three
            // lines; a bare LF is not a separator and stays inside the value.
            string[] parts = setup.Replace("\r\n", "\r").Split('\r');
            foreach (string line in parts) {
                // Pull out settings from string data
                int index = line.IndexOf('=');
                // Skips lines with no '=' or with an empty key; only the first '=' splits, so
                // "otp=a=b" gives key "otp" and value "a=b".
                if (index > 0) {
                    // Keys are lowercased before matching, so "MA=1" and "ma=1" are the same;
                    // values keep their case.
                    string key = line.Substring(0, index).ToLower();
                    string value = line.Substring(index + 1);
                    SetMemberBasedOnKeyValuePair(key, value);
                }
            }
        }

        /// <summary>
        /// Trims each suffix in place and rebuilds the array without empty entries; for example, ["
        /// a.com ", "", " "] becomes ["a.com"]. A null array is left null.
        /// </summary>
        public void CleanupSetupCiraSuffix() {
            List<string> suffixList = new List<string>();
            if (SetupCiraSuffix == null) {
                return;
            }
            for (int i = 0; i < SetupCiraSuffix.Length; i++) {
                SetupCiraSuffix[i] = SetupCiraSuffix[i].Trim();
                if (SetupCiraSuffix[i].Length > 0) {
                    suffixList.Add(SetupCiraSuffix[i]);
                }
            }
            SetupCiraSuffix = suffixList.ToArray();
        }

        /// <summary>
        /// Replaces only a null, empty or whitespace-only PPS; any other value is kept unchanged.
        /// </summary>
        public void FixPps() {
            if (string.IsNullOrWhiteSpace(Pps)) {
                Pps = "0000-0000-0000-0000-0000-0000-0000-0000";
            }
        }

        /// <summary>
        /// For example, "ABCD1234" becomes "ABCD-1234"; values of other lengths, including an
        /// already hyphenated 9-character value, are untouched, so a second call changes nothing.
        /// </summary>
        public void FixSetupMethod() {
            if (Pid != null && Pid.Length == SetupMethodLength) {
                Pid = Pid.Substring(0, SetupMethodItemLength) + "-" + Pid.Substring(SetupMethodItemLength, SetupMethodItemLength);
            }
        }

        /// <summary>
        /// This runs once per parsed line, so a key repeated in the setup string keeps its last
        /// value.
        /// </summary>
        private void SetMemberBasedOnKeyValuePair(string key, string value) {
            switch (key) {
                case KeySetupPps:
                    Pps = value;
                    break;
                case KeySetupEmaAccount:
                    SetupMesh = value == TrueStringValue;
                    break;
                case KeySetupCira:
                    SetupCira = value == TrueStringValue;
                    break;
                case KeySetupCiraSuffix:
                    // Splits on commas and trims each piece but keeps empty pieces: "a.com,
                    // ,b.com" yields ["a.com", "", "b.com"] until CleanupSetupCiraSuffix removes
                    // the blank.
                    SetupCiraSuffix = value.Split(',').Select(suffix => suffix.Trim()).ToArray();
                    break;
                case KeySetupKvm:
                    SetupKvm = value == TrueStringValue;
                    break;
                case KeySetupAdminName:
                    Credentials.UserName = value;
                    break;
                case KeySetupAdminEncryptedPw:
                    // An empty value gives an empty password without calling the decryptor;
                    // otherwise the value is decrypted with the shared GCM key, and a decryption
                    // exception leaves ParseSetupString uncaught.
                    Credentials.Password = string.IsNullOrEmpty(value) ? string.Empty : _aesGcmEncryption.Decrypt(value, AesGcmKey.Key.gcmkey);
                    break;
                case KeySetupOtp:
                    Otp = value;
                    break;
                case KeySetupDnsSuffix:
                    DnsSuffix = value;
                    break;
                case KeySetupActivationCertThumbprint:
                    ActivationCertThumbprint = value;
                    break;
                case KeySetupCreationNodeSerial:
                    // A non-numeric, negative or out-of-range "cs" value is ignored, leaving the
                    // uint.MaxValue set by ParseSetupString.
                    if (uint.TryParse(value, out uint intValue)) {
                        CreationNodeSerial = intValue;
                    }
                    break;
                case KeySetupAdminModeRequired:
                    AdminModeRequired = value == TrueStringValue;
                    break;
                default:
                    // Unrecognized keys are only traced at information level and are not stored.
                    MeshLogger.Trace($"This (key={key}, value={value}) pair is not used anymore.", SoftwareManager.EventSeverity.Information);
                    break;
            }
        }

        /// <summary>
        /// Parses profile-column lines into a dictionary and drops the UN and UP entries so callers
        /// can add their own. A key must be at least two characters long, since an index of 1 or
        /// less is skipped. A repeated key makes Add throw; the catch logs the error and keeps the
        /// first value.
        /// </summary>
        private Dictionary<string, string> RemoveDuplicateUnUpValuesInProfileColumn(string[] profileData) {
            Dictionary<string, string> dictionary = new Dictionary<string, string>();

            foreach (string item in profileData) {
                try {
                    int index = item.IndexOf('=');
                    if (index <= 1) {
                        continue;
                    }

                    string key = item.Substring(0, index);
                    string value = item.Substring(index + 1);

                    // The comparison is ordinal and case-sensitive, so "un" or "Up" lines are kept
                    // as ordinary entries.
                    if (!key.Equals(KeySetupAmtUserName) && !key.Equals(KeySetupEncryptedPassword)) {
                        dictionary.Add(key, value);
                    }
                }
                catch (Exception e) {
                    MeshLogger.Trace(e.Message, SoftwareManager.EventSeverity.Console);
                }
            }

            return dictionary;
        }

        /// <summary>
        /// Each pair is written as key=value followed by CR, so the result ends with a CR;
        /// splitting it again gives a trailing empty item, which the parser skips.
        /// </summary>
        private string CreateUpdatedProfileColumn(Dictionary<string, string> profileColumnValues) {
            var stringBuilder = MeshUtils.GetStringBuilder();
            foreach (KeyValuePair<string, string> pair in profileColumnValues) {
                stringBuilder.Append($"{pair.Key}={pair.Value}\r");
            }
            string result = stringBuilder.ToString();
            MeshUtils.RecycleStringBuilder(stringBuilder);

            return result;
        }

        /// <summary>
        /// Returns the rebuilt column with UN and UP set to the given values but does not assign
        /// ProfileColumn. ProfileColumn must be non-null, because Split is called on it.
        /// </summary>
        public string UpdateProfileColumnWithAccountInfo(string amtUserNameForEma, string encryptedPassword) {
            string[] profileData = ProfileColumn.Split('\r');

            Dictionary<string, string> newProfileDataDictionary = RemoveDuplicateUnUpValuesInProfileColumn(profileData);

            // These Adds cannot collide, because the helper has already dropped every UN and UP
            // entry.
            newProfileDataDictionary.Add(KeySetupAmtUserName, amtUserNameForEma);
            newProfileDataDictionary.Add(KeySetupEncryptedPassword, encryptedPassword);

            return CreateUpdatedProfileColumn(newProfileDataDictionary);
        }

        /// <summary>
        /// Rewrites ProfileColumn in place, keeping the existing UN and UP values and setting AP to
        /// the new encrypted admin password.
        /// </summary>
        public void UpdateProfileColumnWithAdminPassword(string encryptedAdminPassword) {
            string[] profileData = ProfileColumn.Split('\r');

            Dictionary<string, string> newProfileDataDictionary = RemoveDuplicateUnUpValuesInProfileColumn(profileData);

            // Restores the UN and UP entries that the helper removed; the ContainsKey check keeps
            // the first of any repeats, so with two UN lines the earlier value wins.
            foreach (string item in profileData) {
                int index = item.IndexOf('=');
                if (index > 1) {
                    string key = item.Substring(0, index);
                    if ((key.Equals(KeySetupAmtUserName) || key.Equals(KeySetupEncryptedPassword)) && !newProfileDataDictionary.ContainsKey(key)) {
                        newProfileDataDictionary.Add(key, item.Substring(index + 1));
                    }
                }
            }

            // Adds or overwrites AP; the key is matched case-sensitively, so a lowercase "ap"
            // entry stays alongside it.
            if (!newProfileDataDictionary.ContainsKey(KeySetupAdminEncryptedPwInCapitalLetters)) {
                newProfileDataDictionary.Add(KeySetupAdminEncryptedPwInCapitalLetters, encryptedAdminPassword);
            }
            else {
                newProfileDataDictionary[KeySetupAdminEncryptedPwInCapitalLetters] = encryptedAdminPassword;
            }

            ProfileColumn = CreateUpdatedProfileColumn(newProfileDataDictionary);
        }
    }
}
