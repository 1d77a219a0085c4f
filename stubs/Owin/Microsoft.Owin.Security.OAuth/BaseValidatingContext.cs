// Stand-in for Microsoft.Owin.Security.OAuth.BaseValidatingContext<TOptions> (package Microsoft.Owin.Security.OAuth).
using Microsoft.Owin.Security.Provider;

namespace Microsoft.Owin.Security.OAuth
{
    /// <summary>A provider callback that accepts (Validated) or refuses (Rejected, SetError) a step.</summary>
    public abstract class BaseValidatingContext<TOptions> : BaseContext<TOptions>
    {
        protected BaseValidatingContext(IOwinContext context, TOptions options)
            : base(context, options)
        {
        }

        public bool IsValidated { get; private set; }

        public bool HasError { get; private set; }

        public string Error { get; private set; }

        public string ErrorDescription { get; private set; }

        public virtual bool Validated()
        {
            IsValidated = true;
            HasError = false;
            return true;
        }

        public virtual void Rejected()
        {
            IsValidated = false;
            HasError = false;
        }

        public void SetError(string error)
        {
            SetError(error, null);
        }

        public void SetError(string error, string errorDescription)
        {
            Error = error;
            ErrorDescription = errorDescription;
            Rejected();
            HasError = true;
        }
    }
}
