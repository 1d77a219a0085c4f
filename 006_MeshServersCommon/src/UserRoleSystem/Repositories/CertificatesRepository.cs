/*
 * Reads and writes certificate records by calling stored procedures through
 * MeshDatabase.ExecuteDataTableSql and mapping each returned row into a Certificate with
 * PerformCustomMapping. Every public method except GetCertificateById wraps its work in an
 * OperationResult: write calls take it from MeshDatabase.CheckAndProcessDbResult, reads set
 * Success with the certificate or list as Result, and any exception becomes the result of
 * _sydalixUtils.HandleExceptionWithLogger. GetCertificateById returns the certificate itself or
 * null and lets exceptions reach the caller.
 */
using MeshServersCommon.code;
using MeshServersCommon.UserRoleSystem.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace MeshServersCommon.UserRoleSystem.Repositories
{
	public class CertificatesRepository : ICertificatesRepository
	{
		/// <summary>
		/// Supplies the failure OperationResult that every catch block returns.
		/// </summary>
		private readonly IEmaUtils _sydalixUtils = new EmaUtils();

		private const string AddEditCertificateSp = "[Security].[Certificates_AddEdit]";
		private const string RemoveCertificateByNameSp = "[Security].[Certificates_RemoveByName]";
		private const string GetCertificateByNameSp = "[Security].[Certificates_GetCertificateByName]";
		private const string GetCertificatesByTenantIdSp = "[Security].[Certificates_GetCertificatesByTenantId]";
		private const string GetCertificateByIdSp = "[Security].[Certificates_GetCertificateById]";
        private const string GetCertificatesSp = "[Security].[USP_Certificates_GetCertificates]";

        public OperationResult AddCertificate(Certificate certificate)
        {
			OperationResult oper;
			try
			{


				// ModifiedBy is sent as @UserId, and success is decided only from the returned
				// table through CheckAndProcessDbResult.
				using (DataTable t = MeshDatabase.ExecuteDataTableSql(AddEditCertificateSp, null, new List<SqlParameter>
				{
					new SqlParameter("@CertificateId", certificate.CertificateId),
					new SqlParameter("@Name", certificate.Name),
					new SqlParameter("@Value", certificate.Value),
					new SqlParameter("@TenantId", certificate.TenantId),
					new SqlParameter("@UserId", certificate.ModifiedBy),
					new SqlParameter("@Valid", certificate.Valid),
				}))
					oper = MeshDatabase.CheckAndProcessDbResult(t);
			}
			catch (Exception ex)
			{
				// The exception message and stack trace are joined into the text given to
				// HandleExceptionWithLogger, whose OperationResult is returned in place of a
				// database result.
				oper = _sydalixUtils.HandleExceptionWithLogger("CertificatesRepository.AddCertificate: Unexpected exception -Message: "
				 + ex.Message + " StackTrace: " + ex.StackTrace);
			}
			return oper;
		}

        public OperationResult DeleteCertificateByName(string name, Guid tenantId)
        {
			OperationResult oper;
			try
			{


				// Success and message come from the procedure's returned table through
				// CheckAndProcessDbResult.
				using (DataTable t = MeshDatabase.ExecuteDataTableSql(RemoveCertificateByNameSp, null, new List<SqlParameter>
				{
					new SqlParameter("@Name", name),
					new SqlParameter("@TenantId", tenantId)
				}))
					oper = MeshDatabase.CheckAndProcessDbResult(t);
			}
			catch (Exception ex)
			{
				oper = _sydalixUtils.HandleExceptionWithLogger("CertificatesRepository.DeleteCertificateByName: Unexpected exception -Message: "
				 + ex.Message + " StackTrace: " + ex.StackTrace);
			}

			return oper;
		}

        public OperationResult GetCertificateByName(string name, Guid tenantId)
        {
			var oper = new OperationResult();
			try
			{
				using (DataTable t = MeshDatabase.ExecuteDataTableSql(GetCertificateByNameSp, null, new List<SqlParameter>
				{
					new SqlParameter("@Name", name),
					new SqlParameter("@TenantId", tenantId)
				}))
				{
					// Only the first row is mapped if the procedure returns several.
					if (t.Rows.Count > 0)
					{
						var row = t.Rows[0];
						var certificate = new Models.Certificate();
						certificate.PerformCustomMapping(row);

						oper.Success = true;
						oper.Result = certificate;
					}
					else
					{
						// No match still reports Success true with a null Result and a message, so
						// callers must check Result, not just Success.
						oper.Success = true;
						oper.Result = null;
						oper.Message = "No certificate found with provided name.";
					}
				}
			}
			catch (Exception e)
			{
				oper = _sydalixUtils.HandleExceptionWithLogger("CertificatesRepository.GetCertificateByName: Unexpected exception -Message: "
				 + e.Message + " StackTrace: " + e.StackTrace);
			}

			return oper;
		}

        /// <summary>
        /// Has no try block, so database errors propagate; an empty table yields null.
        /// </summary>
        public Certificate GetCertificateById(int certificateId)
        {
			using (DataTable t = MeshDatabase.ExecuteDataTableSql(GetCertificateByIdSp, null, new List<SqlParameter>
			{
				new SqlParameter("@CertificateId", certificateId)
			}))
			{
				if (t.Rows.Count == 0)
				{
					return null;
				}

				var row = t.Rows[0];
				var certificate = new Models.Certificate();
				certificate.PerformCustomMapping(row);

				return certificate;
			}
		}

        public OperationResult GetCertificatesByTenantId(Guid tenantId)
        {
			var oper = new OperationResult();
			try
			{
				// An empty result set gives Success true with an empty list, not null.
				var certificates = new List<Certificate>();
				using (DataTable t = MeshDatabase.ExecuteDataTableSql(GetCertificatesByTenantIdSp, null, new List<SqlParameter>
				{
					new SqlParameter("@TenantId", tenantId)
				}))
				{
					foreach (DataRow row in t.Rows)
					{
						var certificate = new Models.Certificate();
						certificate.PerformCustomMapping(row);
						certificates.Add(certificate);
					}
				}
				oper.Success = true;
				oper.Result = certificates;
			}
			catch (Exception e)
			{
				oper = _sydalixUtils.HandleExceptionWithLogger("CertificatesRepository.GetCertificatesByTenantId: Unexpected exception -Message: "
				 + e.Message + " StackTrace: " + e.StackTrace);
			}

			return oper;
		}

        public OperationResult GetCertificates()
        {
			var oper = new OperationResult();
			try
			{
				var certificates = new List<Certificate>();
				// Passes null for the parameter list, so the procedure is called with no
				// parameters.
				using (DataTable t = MeshDatabase.ExecuteDataTableSql(GetCertificatesSp, null, null))
				{
					foreach (DataRow row in t.Rows)
					{
						var certificate = new Models.Certificate();
						certificate.PerformCustomMapping(row);
						certificates.Add(certificate);
					}
				}
				oper.Success = true;
				oper.Result = certificates;
			}
			catch (Exception e)
			{
				oper = _sydalixUtils.HandleExceptionWithLogger("CertificatesRepository.GetCertificates: Unexpected exception -Message: "
				 + e.Message + " StackTrace: " + e.StackTrace);
			}

			return oper;
		}
	}
}
