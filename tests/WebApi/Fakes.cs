using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using MeshServersCommon.code.Logging;
using MeshServersCommon.UserRoleSystem.Models;
using MeshServersCommon.UserRoleSystem.Repositories;
using MeshWebCore.WebApi.UserRoleWrappers;

namespace Backend.Tests.WebApi
{
    // The users and roles of the user tables, held in memory.
    internal class FakeUserManagerWrapper : IUserManagerWrapper
    {
        public readonly Dictionary<Guid, User> Users = new Dictionary<Guid, User>();
        public readonly Dictionary<Guid, Role> Roles = new Dictionary<Guid, Role>();

        public User GetUserById(Guid userId) => Users.TryGetValue(userId, out var user) ? user : null;
        public Role GetRoleByUserId(Guid userId) => Roles.TryGetValue(userId, out var role) ? role : null;
        public List<User> UpdateUsers(List<User> users) => throw new NotSupportedException();
        public void UpdateUsersInRoles(Dictionary<int, List<Guid>> usersInRoles) => throw new NotSupportedException();
        public bool RemoveUsersFromGroups(Dictionary<int, List<Guid>> usersInGroups) => throw new NotSupportedException();
        public List<Group> GetUserGroups(Guid userId) => throw new NotSupportedException();
        public List<User> AddUsers(List<User> users) => throw new NotSupportedException();
        public void DeleteUsers(List<User> users) => throw new NotSupportedException();
        public bool CheckUserManagementPermissions(User callingUser, Role callingUserRole, User targetUser, Role targetUserRole, AllowedActionsRepository.AllowedActionsEnum requestedAction) => throw new NotSupportedException();
        public int GetRightsByUserIdNodeId(Guid userId, byte[] nodeId) => throw new NotSupportedException();
        public int GetRightsByUserIdMeshId(Guid userId, byte[] meshId) => throw new NotSupportedException();
        public bool IsUserAllowedToGetTargetUser(User callingUser, Role callingUserRole, User targetUser, Role targetUserRole) => throw new NotSupportedException();
    }

    // Keeps the audit entries written instead of sending them to the database.
    internal class FakeAuditLogger : IEmaAuditLogger
    {
        public readonly List<EmaAuditLogEntry> Entries = new List<EmaAuditLogEntry>();

        public HttpCallerInfo GetHttpCallerInfo(HttpRequestMessage httpRequestMessage) => new HttpCallerInfo();
        public void LogAudit(EmaAuditLogEntry logEntry) => Entries.Add(logEntry);
        public Task LogAuditAsync(EmaAuditLogEntry logEntry) { Entries.Add(logEntry); return Task.FromResult(0); }
        public void BatchLogAudit(EmaAuditLogEntry batchAuditLogEntry, ushort port = 0) => Entries.Add(batchAuditLogEntry);
        public string CreateTrackingKey(EmaAuditLogEntry batchAuditLogEntry, ushort port) => throw new NotSupportedException();
        public void StartBatchLoggingTimer() { }
        public void StopBatchLoggingTimer() { }
        public Dictionary<string, uint> AuditLogDictionary { get; } = new Dictionary<string, uint>();
    }
}
