// Stand-in for Microsoft.Owin.Host.SystemWeb.OwinHttpModule (package Microsoft.Owin.Host.SystemWeb).
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Web;
using System.Web.Compilation;
using Microsoft.Owin.Builder;

namespace Microsoft.Owin.Host.SystemWeb
{
    /// <summary>
    /// Runs the OWIN pipeline inside System.Web. The pipeline is built once, from the startup class
    /// named by the "owin:appStartup" appSetting ("Namespace.Type[, Assembly]", method
    /// Configuration(IAppBuilder)). Each request enters it when System.Web authenticates the
    /// request; when the pipeline's last middleware calls on, the request goes on to its System.Web
    /// handler, and the middleware resume (sign-in cookies, challenges, per-request disposal) when
    /// the handler has run. A middleware that answers the request itself ends it there.
    /// Register it in Web.config (system.web/httpModules and system.webServer/modules).
    /// </summary>
    public sealed class OwinHttpModule : IHttpModule
    {
        internal const string EnvironmentKey = "owin.Environment";
        private const string StateKey = "Microsoft.Owin.Host.SystemWeb.RequestState";
        private static readonly object _buildLock = new object();
        private static OwinMiddleware _pipeline;
        private static bool _built;

        public void Init(HttpApplication context)
        {
            if (!EnsurePipeline()) return;
            context.AuthenticateRequest += OnAuthenticateRequest;
            context.PostRequestHandlerExecute += OnRequestHandled;
            context.EndRequest += OnRequestHandled;
        }

        public void Dispose()
        {
        }

        private static bool EnsurePipeline()
        {
            lock (_buildLock)
            {
                if (!_built)
                {
                    Type startupType = FindStartupType(ConfigurationManager.AppSettings["owin:appStartup"]);
                    if (startupType != null)
                    {
                        var builder = new AppBuilder();
                        builder.Properties["host.AppName"] = HttpRuntime.AppDomainAppId;
                        MethodInfo configuration = startupType.GetMethod("Configuration", new[] { typeof(global::Owin.IAppBuilder) });
                        if (configuration == null) throw new MissingMethodException(startupType.FullName, "Configuration");
                        configuration.Invoke(configuration.IsStatic ? null : Activator.CreateInstance(startupType), new object[] { builder });
                        _pipeline = builder.Build(new ContinueToHandler());
                    }
                    _built = true;
                }
                return _pipeline != null;
            }
        }

        private static Type FindStartupType(string typeName)
        {
            if (string.IsNullOrWhiteSpace(typeName) || string.Equals(typeName, "false", StringComparison.OrdinalIgnoreCase)) return null;
            Type type = Type.GetType(typeName.Trim(), false);
            if (type != null) return type;
            foreach (Assembly assembly in BuildManager.GetReferencedAssemblies().Cast<Assembly>())
            {
                type = assembly.GetType(typeName.Trim(), false);
                if (type != null) return type;
            }
            throw new TypeLoadException("The OWIN startup class '" + typeName + "' named by owin:appStartup was not found.");
        }

        /// <summary>
        /// Runs the request through the pipeline until it reaches System.Web's handler or is answered.
        /// The wait is synchronous on purpose: Mono's System.Web has no synchronization context to
        /// deadlock on, and resuming its pipeline from another thread would leave the rest of the
        /// request without HttpContext.Current.
        /// </summary>
        private void OnAuthenticateRequest(object sender, EventArgs e)
        {
            var application = (HttpApplication)sender;
            var httpContext = new HttpContextWrapper(application.Context);
            var environment = new Dictionary<string, object>(StringComparer.Ordinal);
            environment[OwinContext.HttpContextKey] = httpContext;
            var state = new RequestState();
            environment[StateKey] = state;
            httpContext.Items[EnvironmentKey] = environment;
            httpContext.Items[StateKey] = state;

            state.Pipeline = Run(new OwinContext(environment));
            RunUntilHandlerAsync(state).GetAwaiter().GetResult();
            if (state.AnsweredByPipeline)
            {
                application.CompleteRequest();
            }
        }

        /// <summary>
        /// Lets the middleware finish their work on the response, then waits for them: right after
        /// the handler (before other modules rewrite a 401 at the end of the request), or at the
        /// end of a request that skipped its handler.
        /// </summary>
        private void OnRequestHandled(object sender, EventArgs e)
        {
            var state = (RequestState)((HttpApplication)sender).Context.Items[StateKey];
            if (state != null && state.Pipeline != null)
            {
                state.HandlerDone.TrySetResult(null);
                state.Pipeline.GetAwaiter().GetResult();
            }
        }

        private static Task Run(IOwinContext context)
        {
            try
            {
                return _pipeline.Invoke(context);
            }
            catch (Exception ex)
            {
                var failed = new TaskCompletionSource<object>();
                failed.SetException(ex);
                return failed.Task;
            }
        }

        /// <summary>Completes when the request reaches the end of the pipeline, or when the pipeline has answered it.</summary>
        private static async Task RunUntilHandlerAsync(RequestState state)
        {
            Task first = await Task.WhenAny(state.Pipeline, state.HandlerReached.Task).ConfigureAwait(false);
            if (first == state.Pipeline)
            {
                await state.Pipeline.ConfigureAwait(false);
                state.AnsweredByPipeline = !state.HandlerReached.Task.IsCompleted;
            }
        }

        /// <summary>How far one request has gone through the pipeline.</summary>
        private sealed class RequestState
        {
            public readonly TaskCompletionSource<object> HandlerReached = new TaskCompletionSource<object>();
            public readonly TaskCompletionSource<object> HandlerDone = new TaskCompletionSource<object>();
            public Task Pipeline;
            public bool AnsweredByPipeline;
        }

        /// <summary>The last middleware: hands the request on to System.Web and waits until the request ends.</summary>
        private sealed class ContinueToHandler : OwinMiddleware
        {
            public ContinueToHandler()
                : base(null)
            {
            }

            public override Task Invoke(IOwinContext context)
            {
                var state = context.Get<RequestState>(StateKey);
                state.HandlerReached.TrySetResult(null);
                return state.HandlerDone.Task;
            }
        }
    }
}
