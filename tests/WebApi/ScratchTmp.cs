using System;
using System.Diagnostics;
using System.Linq;
using System.Web.Http;
using MeshWebCore.WebApi;
using Unity;
using Xunit;
using Xunit.Abstractions;

namespace Backend.Tests.WebApi
{
    public class ScratchTmp
    {
        private readonly ITestOutputHelper _out;
        public ScratchTmp(ITestOutputHelper o) { _out = o; }
        [Fact]
        public void Scratch()
        {
            var sw = Stopwatch.StartNew();
            var config = new HttpConfiguration();
            try { WebApiConfig.Register(config); } catch (Exception e) { _out.WriteLine("Register: " + e.GetType() + " " + e.Message); }
            _out.WriteLine("register took " + sw.ElapsedMilliseconds);
            var c = (IUnityContainer)config.DependencyResolver.GetType().GetField("container", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(config.DependencyResolver);
            foreach (var t in typeof(WebApiConfig).Assembly.GetTypes().Where(t => typeof(ApiController).IsAssignableFrom(t) && !t.IsAbstract))
            {
                sw.Restart();
                try { c.Resolve(t); } catch (Exception e) { _out.WriteLine(t.Name + ": " + e.ToString().Substring(0, Math.Min(3000, e.ToString().Length))); }
                if (sw.ElapsedMilliseconds > 500) _out.WriteLine(t.Name + " took " + sw.ElapsedMilliseconds);
            }
        }
    }
}
