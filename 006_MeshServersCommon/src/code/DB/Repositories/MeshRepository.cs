/*
 * Adds meshes and reads them back, by node id or by mesh id, through three stored procedures. Each
 * method catches its exceptions and logs them. Failure is reported as false, as an unsuccessful
 * OperationResult, or as null. GetMeshByNodeId builds a MeshModel from the first row through
 * PerformCustomMapping, while GetEndpointGroupBlock returns only the raw MeshData bytes.
 */
using MeshServersCommon.code.DB.Models;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace MeshServersCommon.code.DB.Repositories
{
    public class MeshRepository : IMeshRepository
    {
        private const string GetMeshByNodeIdSp = "[dbo].[Mesh_GetMeshByNodeId]";
        private const string AddMeshSp = "[dbo].[Meshs_Insert]";
        private const string SelectMeshsByMeshIdSp = "[dbo].[Meshs_SelectByMeshId]";

        #region Public methods

        /// <summary>
        /// Adds new mesh.
        /// </summary>
        /// <param name="mesh">The mesh model.</param>
        /// <param name="userId">The identifier of the user who creates mesh.</param>
        /// <returns>The operation result.</returns>
        public bool AddMesh(MeshModel mesh, Guid userId)
        {
            try
            {
                // A null MeshData or Name is sent as DBNull.Value for SQL NULL, and a blank
                // description is stored as an empty string; for example, "  " becomes "".
                using (var dtbl = MeshDatabase.ExecuteDataTableSql(
                    AddMeshSp,
                    null,
                    new List<SqlParameter>
                    {
                        new SqlParameter("@MeshId", mesh.MeshId),
                        new SqlParameter("@Serial", mesh.MeshSerial),
                        new SqlParameter("@RawBlock", mesh.MeshData ?? (object)DBNull.Value),
                        new SqlParameter("@PolicyName", mesh.Name ?? (object)DBNull.Value),
                        new SqlParameter("@CreatedBy", userId),
                        new SqlParameter("@Description", string.IsNullOrWhiteSpace(mesh.Description) ? string.Empty : mesh.Description),
                    }))
                {
                    // A result with at most one column counts as success without inspection; only
                    // wider results go through ProcessDbResult.
                    if (dtbl.Columns.Count > 1)
                    {
                        // Some data are returned, which means something went wrong.
                        var operationResult = MeshDatabase.ProcessDbResult(dtbl);
                        if (!operationResult.Success)
                        {
                            MeshLogger.Log(MeshLogger.Message.DbError, $"MeshRepository.AddMesh: Database operation failed -Message: {operationResult.Message}");
                            return false;
                        }
                    }

                    // Also reached when ProcessDbResult reports success; exceptions give false
                    // instead of being rethrown.
                    return true;
                }
            }
            catch (Exception e)
            {
                MeshLogger.Log(MeshLogger.Message.Exception, $"MeshRepository.AddMesh: Unexpected exception -Message: {e.Message} StackTrace: {e.StackTrace}");
                return false;
            }
        }

        /// <summary>
        /// Gets the mesh model by provided node identifier.
        /// </summary>
        /// <param name="nodeId">The node identifier.</param>
        /// <returns>The mesh model.</returns>
        public OperationResult GetMeshByNodeId(byte[] nodeId)
        {
            var operationResult = new OperationResult();

            try
            {
                using (var meshes = MeshDatabase.ExecuteDataTableSql(
                    GetMeshByNodeIdSp,
                    null,
                    new List<SqlParameter>
                    {
                        new SqlParameter("@NodeId", nodeId)
                    }))
                {
                    // Only the first row is mapped when several meshes come back.
                    if (meshes.Rows.Count > 0)
                    {
                        var meshRow = meshes.Rows[0];
                        MeshModel meshModel = new MeshModel();
                        meshModel.PerformCustomMapping(meshRow);
                        operationResult.Success = true;
                        operationResult.Result = meshModel;
                    }
                    else
                    {
                        operationResult.Success = false;
                        operationResult.Message = "No meshes found with provided node id.";
                    }
                }
            }
            catch (Exception e)
            {
                // The exception text is both returned in Message and logged, so callers get the
                // reason without reading the log.
                operationResult.Success = false;
                operationResult.Message = $"MeshRepository.GetMeshByNodeId: Unexpected exception -Message: {e.Message} StackTrace: {e.StackTrace}";
                MeshLogger.Log(MeshLogger.Message.Exception, operationResult.Message);
            }

            return operationResult;
        }

        /// <summary>
        /// Gets the endpoint mesh by its identifier.
        /// </summary>
        /// <param name="id">The mesh identifier.</param>
        /// <returns>The endpoint mesh block.</returns>
        public byte[] GetEndpointGroupBlock(byte[] id)
        {
            try
            {
                using (var dtbl = MeshDatabase.ExecuteDataTableSql(
                    SelectMeshsByMeshIdSp,
                    null,
                    new List<SqlParameter>
                    {
                        new SqlParameter("@MeshId", id)
                    }))
                {
                    // Null covers a missing table, no rows and a NULL MeshData; the catch also
                    // returns null, so callers cannot tell these cases from a failure.
                    if (dtbl == null || dtbl.Rows.Count == 0 || dtbl.Rows[0]["MeshData"] == DBNull.Value)
                    {
                        // Mesh not found.
                        return null;
                    }

                    return (byte[])dtbl.Rows[0]["MeshData"];
                }
            }
            catch (Exception e)
            {
                MeshLogger.Log(MeshLogger.Message.Exception, $"MeshRepository.GetEndpointGroupBlock: Unexpected exception -Message: {e.Message} StackTrace: {e.StackTrace}");
                return null;
            }
        }

        #endregion Public methods
    }
}
