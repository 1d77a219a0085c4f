using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Web.Http;
using MeshInterface;
using MeshWebCore.WebApi.Filters;
using MeshWebCore.WebApi.V13.Controllers;
using Xunit;
using static MeshServersCommon.MeshDatabase;

namespace Backend.Tests.WebApi
{
    // A V13 route answers the same callers as the current API's route of the same controller and
    // action, and its out-of-band audit action names the command and whether it ran for one
    // endpoint or a batch.
    public class V13RouteRulesTests
    {
        private static string Verb(MethodInfo action) =>
            string.Join(",", action.GetCustomAttributes().Select(a => a.GetType().Name).Where(n => n.StartsWith("Http")).OrderBy(n => n));

        private static string Roles(MethodInfo action) =>
            string.Join(",", action.GetCustomAttributes<BuiltInRoleAuthorizationFilter>().SelectMany(f => f.RequiredRoles).OrderBy(r => r));

        private static string Scopes(MethodInfo action) =>
            string.Join(",", action.GetCustomAttributes<ScopeAuthorizationFilter>().SelectMany(f => f.AllowedScopes).OrderBy(s => s));

        [Fact]
        public void V13ActionsAdmitTheRolesAndScopesOfTheCurrentApi()
        {
            var assembly = typeof(ADGroupsV13Controller).Assembly;
            var mismatches = new List<string>();
            int compared = 0;
            foreach (var v13 in assembly.GetTypes().Where(t => t.Namespace == "MeshWebCore.WebApi.V13.Controllers" && typeof(ApiController).IsAssignableFrom(t)))
            {
                var current = assembly.GetType("MeshWebCore.WebApi.Controllers." + v13.Name.Replace("V13Controller", "Controller"));
                foreach (var action in v13.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly).Where(m => Roles(m) != "" || Scopes(m) != ""))
                {
                    var same = current?.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)
                        .Where(m => m.Name == action.Name && Verb(m) == Verb(action) && (Roles(m) != "" || Scopes(m) != "")).ToList();
                    if (same == null || same.Count == 0)
                    {
                        continue;
                    }
                    compared++;
                    if (!same.Any(m => Roles(m) == Roles(action) && Scopes(m) == Scopes(action)))
                    {
                        mismatches.Add(v13.Name + "." + action.Name);
                    }
                }
            }

            Assert.Empty(mismatches);
            Assert.True(compared > 100, compared + " actions compared");
        }

        [Fact]
        public void OutOfBandAuditActionNamesTheCommandAndOneOrManyEndpoints()
        {
            var controller = new EndpointOOBOperationsV13Controller(null, null, null, null);

            foreach (var entry in controller.EventActionsDictionary.Where(e => e.Value != LogEventAction.PowerAction))
            {
                var key = entry.Key.Split(' ');
                var command = (MeshPowerCommands)Enum.Parse(typeof(MeshPowerCommands), key[0]);
                var action = entry.Value.ToString();

                Assert.EndsWith(command.ToString(), action);
                Assert.Equal(!bool.Parse(key[1]), action.Contains("Multiple"));
            }
        }
    }
}
