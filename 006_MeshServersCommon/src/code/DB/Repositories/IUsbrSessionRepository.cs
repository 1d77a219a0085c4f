/*
 * Async contract for USBR session records: create, read all or by id, state, endpoint or tenant,
 * and update.
 */
using MeshServersCommon.code.DB.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MeshServersCommon.code.DB.Repositories
{
    public interface IUsbrSessionRepository
    {
        Task<UsbrSession> CreateUsbrSession(UsbrSession usbrSession);
        Task<UsbrSession> GetUsbrSessionById(Guid usbrSessionId);
        Task<List<UsbrSession>> GetUsbrSession();
        Task<List<UsbrSession>> GetUsbrSessionByState(Globals.UsbrSessionState sessionState);
        Task<List<UsbrSession>> GetUsbrSessionByEndpointId(byte[] endpointId);
        /// <summary>
        /// Only the session id and idle flag are required. Every other field is optional and
        /// defaults to null.
        /// </summary>
        Task<UsbrSession> UpdateUsbrSession(Guid usbrSessionId, bool isIdle, string lastImrResult = null, Globals.UsbrSessionState? sessionState = null, Guid? userId = null, DateTime? startTime = null);
        /// <summary>
        /// Keyed by user id rather than session id, and returns a bool.
        /// </summary>
        Task<bool> UpdateUsbrSessionStateToDisconnectedDueToError(Guid userId);
        Task<List<UsbrSession>> GetUsbrSessionsByTenantId(Guid tenantId);
    }
}
