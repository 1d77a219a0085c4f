using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Backend.Tests.Database;
using MeshInterface;
using MeshServersCommon.code.AccessRight.Manager;
using MeshServersCommon.code.DB.Repositories;
using MeshWebCore.WebApi.Models.Repositories;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Pkcs;
using Xunit;
using static Backend.Tests.Website.SiteRequests;
using AddRemoveItem = MeshServersCommon.code.DB.UDT.TableTypes.AddRemoveItem;

namespace Backend.Tests.Website
{
    /// <summary>
    /// A tenant administrator's and the global administrator's resources through the whole site,
    /// on each API version that has the route.
    /// </summary>
    [Collection(StandInDatabaseCollection.Name)]
    public class TenantResourceTests : IClassFixture<SiteHost>
    {
        private const string AdminName = "resourceadmin";
        private const string TenantAdminName = "tenantadmin@resources.example";
        private const string CreatorName = "creator@resources.example";
        private const string Password = "Resource-Passw0rd!1";
        private static readonly string[] Versions = { "latest", "v13", "v12" };
        private static Guid? _tenantId;

        public TenantResourceTests()
        {
            new UserRepository().SetupUserForAzureRootAccount(AdminName, Password);
            if (_tenantId == null)
            {
                using (var client = NewClient())
                {
                    var admin = PasswordToken(client, AdminName, Password);
                    _tenantId = AddTenant(client, admin, "Resources");
                    AddUser(client, admin, _tenantId.Value, TenantAdminName, Password, "Tenant Administrator");
                    AddUser(client, admin, _tenantId.Value, CreatorName, Password, "Endpoint Group Creator");
                }
            }
        }

        [Fact]
        public void EndpointGroupIsListedAndItsMshFileServed()
        {
            using (var client = NewClient())
            {
                var tenantAdmin = PasswordToken(client, TenantAdminName, Password);
                var token = PasswordToken(client, CreatorName, Password);
                var groupId = (string)Ok(client, HttpMethod.Post, "api/latest/endpointGroups", token, new { Name = "Lab", Description = "Lab" })["EndpointGroupId"];
                var userId = (Guid)Ok(client, HttpMethod.Get, "api/latest/users/getUserByName?username=" + CreatorName, token)["UserId"];
                var userGroupId = (int)Ok(client, HttpMethod.Post, "api/latest/userGroups", tenantAdmin,
                    new { Name = "Lab operators", Description = "Lab", TenantId = _tenantId, AccessRights = new { HasEndpointManagementAccess = true } })["UserGroupId"];
                Ok(client, HttpMethod.Post, "api/latest/userGroupMemberships/" + userGroupId + "/addMembers", tenantAdmin, new[] { new { UserId = userId, UserName = CreatorName } });
                // The group's first rights, given by the project's rights manager (the API's
                // assignment asks for rights on the group already).
                var meshId = MeshUtils.HexToBytes(groupId);
                Assert.True(new EndpointGroupManager().AddRemoveAccess(new List<AddRemoveItem> { new AddRemoveItem { Action = true, BinaryValue = meshId, IntValue = userGroupId } }, userId).Success);
                var expected = EndpointGroupRepository.MeshPolicyToMshFile(meshId, new MeshRepository().GetEndpointGroupBlock(meshId));

                foreach (var version in Versions)
                {
                    Assert.Contains(Ok(client, HttpMethod.Get, "api/" + version + "/endpointGroups", token), g => (string)g["EndpointGroupId"] == groupId);
                    var file = Send(client, new HttpRequestMessage(HttpMethod.Get, "api/" + version + "/endpointGroups/" + groupId + "/getMshFile"), token);
                    Assert.Equal(expected, file.Content.ReadAsByteArrayAsync().Result);
                }
            }
        }

        [Fact]
        public void FileUploadedInChunksLandsWholeAndIsDeleted()
        {
            var data = new byte[300000];
            new Random(1).NextBytes(data);
            var hash = BitConverter.ToString(SHA256.Create().ComputeHash(data)).Replace("-", string.Empty);
            using (var client = NewClient())
            {
                var token = PasswordToken(client, TenantAdminName, Password);
                foreach (var version in Versions)
                {
                    var uploads = "api/" + version + "/fileUploads/resumables";
                    var first = Upload(client, HttpMethod.Post, uploads + "?fileType=usbr", token, data, 0, version + ".iso");
                    Assert.Equal(HttpStatusCode.Accepted, first.StatusCode);
                    var resumable = uploads + "/" + (string)JObject.Parse(first.Content.ReadAsStringAsync().Result)["ResumableId"];
                    Assert.Equal(HttpStatusCode.Accepted, Upload(client, HttpMethod.Put, resumable, token, data, 1, null).StatusCode);
                    var last = Upload(client, HttpMethod.Put, resumable, token, data, 2, null);
                    Assert.Equal(HttpStatusCode.Created, last.StatusCode);

                    var image = "api/" + version + "/usbr/images/" + new Uri((string)JObject.Parse(last.Content.ReadAsStringAsync().Result)["ResourceUri"]).Segments.Last();
                    Assert.Equal(hash, (string)Ok(client, HttpMethod.Get, image, token)["FileHashString"]);
                    Assert.Equal(HttpStatusCode.NoContent, Send(client, HttpMethod.Delete, image, token).Status);
                    Assert.Equal(HttpStatusCode.NotFound, Send(client, HttpMethod.Get, image, token).Status);
                }
            }
        }

        /// <summary>The third part of the data as a form's file, with the file's name and size in the first.</summary>
        private static HttpResponseMessage Upload(HttpClient client, HttpMethod method, string resource, string token, byte[] data, int part, string fileName)
        {
            var form = new MultipartFormDataContent();
            if (fileName != null)
            {
                form.Add(new StringContent(fileName), "fileName");
                form.Add(new StringContent(data.Length.ToString()), "fileSize");
            }
            form.Add(new ByteArrayContent(data, part * data.Length / 3, data.Length / 3), "file", "part");
            return Send(client, new HttpRequestMessage(method, resource) { Content = form }, token);
        }

        [Fact]
        public void ServerCertificateIsExportedAsPfxThatOpensWithItsPassword()
        {
            const string pfxPassword = "Pfx-Passw0rd!1";
            using (var client = NewClient())
            {
                var token = PasswordToken(client, AdminName, Password);
                var thumbprint = (string)Ok(client, HttpMethod.Get, "api/latest/serverCertificates", token).Single(c => (string)c["Name"] == "MeshSwarmServerCert")["Thumbprint"];
                foreach (var version in Versions)
                {
                    var request = new HttpRequestMessage(HttpMethod.Post, "api/" + version + "/serverCertificates/MeshSwarmServerCert/getPFX")
                    {
                        Content = new StringContent("{\"Password\":\"" + pfxPassword + "\"}", System.Text.Encoding.UTF8, "application/json")
                    };
                    var pfx = Send(client, request, token).Content.ReadAsByteArrayAsync().Result;

                    var store = new Pkcs12Store(new MemoryStream(pfx), pfxPassword.ToCharArray());
                    var alias = store.Aliases.Cast<string>().Single(store.IsKeyEntry);
                    Assert.Equal(thumbprint, new X509Certificate2(store.GetCertificate(alias).Certificate.GetEncoded()).Thumbprint);
                    Assert.ThrowsAny<IOException>(() => new Pkcs12Store(new MemoryStream(pfx), "wrong".ToCharArray()));
                }
            }
        }
    }
}
