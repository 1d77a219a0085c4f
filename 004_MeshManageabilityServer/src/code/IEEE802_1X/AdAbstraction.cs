using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using MeshServersCommon;
using MeshServersCommon.code.AD;
using MeshServersCommon.code.CryptoEma;

namespace MeshManageabilityServer.code.IEEE802_1X
{
    /// <summary>
    /// The directory side of 802.1X setup: the computer object that stands for an endpoint's Intel
    /// AMT, its password, its security groups and its certificate mapping. An object created here
    /// is remembered, so a rollback removes only what this instance added.
    /// </summary>
    public class AdAbstraction
    {
        private const int ComputerPasswordLength = 32;

        private readonly IActiveDirectoryService _activeDirectoryService;
        private readonly string _computerNameAndId;
        private readonly RandomStringGenerator _randomStringGenerator;

        public bool IsAdComputerAdded { get; private set; }

        public string ComputerDistinguishedName { get; private set; }

        public AdAbstraction(IActiveDirectoryService activeDirectoryService, string computerNameAndId, RandomStringGenerator randomStringGenerator)
        {
            _activeDirectoryService = activeDirectoryService;
            _computerNameAndId = computerNameAndId;
            _randomStringGenerator = randomStringGenerator;
        }

        /// <summary>
        /// Points the directory service at the domain of the organization unit. Without an
        /// organization unit the directory is not used and nothing is set.
        /// </summary>
        public void SetLdapServerAndPort(string orgUnitDistinguishedName, uint ldapPort)
        {
            if (string.IsNullOrWhiteSpace(orgUnitDistinguishedName))
            {
                return;
            }

            _activeDirectoryService.SetLdapServerAndPort(_activeDirectoryService.GetDomainFromDistinguishedName(orgUnitDistinguishedName), ldapPort);
        }

        public bool AdOrgUnitExists(string orgUnitDistinguishedName)
        {
            return _activeDirectoryService.ObjectExists(orgUnitDistinguishedName);
        }

        /// <summary>
        /// Builds the computer object for the endpoint from its name, without touching the
        /// directory: the same name and organization unit always give the same distinguished name,
        /// which cleanup relies on. The password is new on each call.
        /// </summary>
        public ActiveDirectoryComputerObject ConstructAmtAdComputerRepresentation(string computerName, string orgUnitDistinguishedName)
        {
            if (string.IsNullOrWhiteSpace(computerName))
            {
                throw new ArgumentNullException(nameof(computerName));
            }

            var computer = new ActiveDirectoryComputerObject
            {
                HostName = computerName,
                SamAccountName = computerName + "$",
                DnsFqdn = computerName,
                UserPrincipalName = computerName + "$",
                Uuid = Guid.Empty,
                Password = _randomStringGenerator.GenerateRandomString(ComputerPasswordLength, true)
            };

            if (string.IsNullOrWhiteSpace(orgUnitDistinguishedName))
            {
                return computer;
            }

            string domain = _activeDirectoryService.GetDomainFromDistinguishedName(orgUnitDistinguishedName);
            computer.DistinguishedName = "CN=" + computerName + "," + orgUnitDistinguishedName;
            if (!string.IsNullOrEmpty(domain))
            {
                computer.DnsFqdn = computerName + "." + domain;
                computer.UserPrincipalName = computer.SamAccountName + "@" + domain;
            }

            return computer;
        }

        /// <summary>
        /// Adds the computer object under the organization unit. An object that is already there
        /// is kept and only gets the new password, and it is not counted as added, so a rollback
        /// leaves it in place.
        /// </summary>
        public ActiveDirectoryComputerObject CreateAdComputer(ActiveDirectoryComputerObject computer, string orgUnitDistinguishedName)
        {
            if (_activeDirectoryService.ObjectExists(computer.DistinguishedName))
            {
                MeshLogger.Log(MeshLogger.Message.Information, $"802.1x configuration {_computerNameAndId}. Computer object already in Active Directory, setting its password.");
                _activeDirectoryService.ChangeComputerPassword(computer.DistinguishedName, computer.Password);
            }
            else
            {
                MeshLogger.Log(MeshLogger.Message.Information, $"802.1x configuration {_computerNameAndId}. Adding computer object to Active Directory.");
                _activeDirectoryService.AddComputerToOrgUnit(computer, orgUnitDistinguishedName);
                IsAdComputerAdded = true;
            }

            ComputerDistinguishedName = computer.DistinguishedName;
            computer.Uuid = _activeDirectoryService.GetObjectGuid(computer.DistinguishedName);
            return computer;
        }

        public void AddComputerToSecurityGroups(string computerDistinguishedName, List<string> securityGroupDistinguishedNames)
        {
            if (securityGroupDistinguishedNames == null)
            {
                return;
            }

            foreach (var group in securityGroupDistinguishedNames)
            {
                if (!_activeDirectoryService.SecurityGroupExists(group))
                {
                    throw new Ieee8021XException($"{_computerNameAndId}: Security group {group} was not found in Active Directory.");
                }

                _activeDirectoryService.AddObjectToGroup(computerDistinguishedName, group);
            }
        }

        public void MapClientCertToAdComputer(X509Certificate2 certificate, string computerDistinguishedName)
        {
            _activeDirectoryService.MapCertificateToComputer(certificate, computerDistinguishedName);
        }

        /// <summary>
        /// Removes each computer object that still exists, reaching each one through the domain
        /// of its own name. A failure is logged and the others are still removed.
        /// </summary>
        public void RemoveAdComputerObjects(IEnumerable<string> computerDistinguishedNames, int ldapPort)
        {
            if (computerDistinguishedNames == null)
            {
                return;
            }

            foreach (var distinguishedName in computerDistinguishedNames)
            {
                try
                {
                    SetLdapServerAndPort(distinguishedName, (uint)ldapPort);
                    if (_activeDirectoryService.ObjectExists(distinguishedName))
                    {
                        _activeDirectoryService.RemoveObject(distinguishedName);
                    }

                    if (distinguishedName == ComputerDistinguishedName)
                    {
                        IsAdComputerAdded = false;
                    }
                }
                catch (Exception e)
                {
                    MeshLogger.Log(MeshLogger.Message.Exception, $"802.1x configuration {_computerNameAndId}. Removing computer object from Active Directory failed. Error = {e.Message}");
                }
            }
        }
    }
}
