// Stand-in for System.Management.Automation.PowerShell (PowerShell).
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;

namespace System.Management.Automation
{
    /// <summary>
    /// Runs the scripts added to it, in order, with their variables shared. It knows the statements
    /// that the project writes, and carries them out:
    /// <code>
    /// [byte[]]$name = 0x30,0x82,...
    /// $name = New-Object Namespace.Type
    /// $name.Import(argument, ...)          (Mono's certificates are immutable: the equivalent constructor)
    /// $name = ConvertTo-SecureString -String 'text' -Force -AsPlainText
    /// Export-PfxCertificate -Cert $c -FilePath 'file' [-ChainOption BuildChain] -Password $p [-CryptoAlgorithmOption AES256_SHA256|TripleDES_SHA1]
    /// </code>
    /// An argument is a variable, a variable cast to [byte[]], a 'single-quoted' string ('' for a
    /// quote) or a bare word. A statement that fails, or that it does not know, is an error: it
    /// sets HadErrors, and the statements after it still run.
    /// </summary>
    public sealed class PowerShell : IDisposable
    {
        private static readonly Regex Token = new Regex(@"\[byte\[\]\]\$\w+|'(?:[^']|'')*'|[^\s,()']+");
        private readonly List<string> _scripts = new List<string>();
        private readonly Dictionary<string, object> _variables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        private PowerShell()
        {
        }

        public bool HadErrors { get; private set; }

        public static PowerShell Create()
        {
            return new PowerShell();
        }

        public void Dispose()
        {
            _scripts.Clear();
            _variables.Clear();
        }

        public PowerShell AddScript(string script)
        {
            _scripts.Add(script);
            return this;
        }

        public Collection<PSObject> Invoke()
        {
            var output = new Collection<PSObject>();
            foreach (string statement in _scripts.Select(s => s.Trim()))
            {
                try
                {
                    object result = Run(statement);
                    if (result != null) output.Add(new PSObject(result));
                }
                catch (Exception)
                {
                    HadErrors = true;
                }
            }
            return output;
        }

        private object Run(string statement)
        {
            Match match = Regex.Match(statement, @"^\[byte\[\]\]\$(\w+)\s*=\s*(.*)$");
            if (match.Success)
            {
                _variables[match.Groups[1].Value] = match.Groups[2].Value.Split(',')
                    .Select(b => Convert.ToByte(b.Trim().Replace("0x", string.Empty), 16)).ToArray();
                return null;
            }
            match = Regex.Match(statement, @"^\$(\w+)\s*=\s*New-Object\s+([\w.]+)$", RegexOptions.IgnoreCase);
            if (match.Success)
            {
                Type type = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(match.Groups[2].Value, false, true)).First(t => t != null);
                _variables[match.Groups[1].Value] = Activator.CreateInstance(type);
                return null;
            }
            match = Regex.Match(statement, @"^\$(\w+)\.Import\((.*)\)$", RegexOptions.IgnoreCase);
            if (match.Success)
            {
                _variables[match.Groups[1].Value] = Construct(_variables[match.Groups[1].Value].GetType(), Tokens(match.Groups[2].Value).Select(Value).ToArray());
                return null;
            }
            match = Regex.Match(statement, @"^(?:\$(\w+)\s*=\s*)?([\w]+-[\w]+)\s+(.*)$");
            if (!match.Success) throw new NotSupportedException(statement);
            Dictionary<string, object> parameters = Parameters(Tokens(match.Groups[3].Value).ToList());
            object result;
            switch (match.Groups[2].Value.ToLowerInvariant())
            {
                case "convertto-securestring":
                    result = ConvertToSecureString(parameters);
                    break;
                case "export-pfxcertificate":
                    result = ExportPfxCertificate(parameters);
                    break;
                default:
                    throw new NotSupportedException(statement);
            }
            if (match.Groups[1].Success)
            {
                _variables[match.Groups[1].Value] = result;
                return null;
            }
            return result;
        }

        private static IEnumerable<string> Tokens(string text)
        {
            return Token.Matches(text).Cast<Match>().Select(m => m.Value);
        }

        /// <summary>The value of an argument: a string, a variable's value, or the bare word itself.</summary>
        private object Value(string token)
        {
            if (token.StartsWith("'", StringComparison.Ordinal)) return token.Substring(1, token.Length - 2).Replace("''", "'");
            if (token.StartsWith("[byte[]]$", StringComparison.OrdinalIgnoreCase)) return (byte[])_variables[token.Substring(9)];
            if (token.StartsWith("$", StringComparison.Ordinal)) return _variables[token.Substring(1)];
            return token;
        }

        /// <summary>-Name value pairs; a -Name followed by another -Name, or by nothing, is a switch.</summary>
        private Dictionary<string, object> Parameters(List<string> tokens)
        {
            var parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < tokens.Count; i++)
            {
                if (!tokens[i].StartsWith("-", StringComparison.Ordinal)) throw new ArgumentException("Unexpected argument " + tokens[i]);
                bool isSwitch = i + 1 == tokens.Count || tokens[i + 1].StartsWith("-", StringComparison.Ordinal);
                parameters[tokens[i].Substring(1)] = isSwitch ? (object)true : Value(tokens[++i]);
            }
            return parameters;
        }

        /// <summary>The public constructor of the type that takes these arguments, strings converted to enumerations.</summary>
        private static object Construct(Type type, object[] arguments)
        {
            foreach (var constructor in type.GetConstructors().Where(c => c.GetParameters().Length == arguments.Length))
            {
                Type[] types = constructor.GetParameters().Select(p => p.ParameterType).ToArray();
                if (Enumerable.Range(0, arguments.Length).All(i => types[i].IsInstanceOfType(arguments[i]) || (types[i].IsEnum && arguments[i] is string)))
                {
                    return constructor.Invoke(Enumerable.Range(0, arguments.Length)
                        .Select(i => types[i].IsEnum && arguments[i] is string ? Enum.Parse(types[i], (string)arguments[i], true) : arguments[i]).ToArray());
                }
            }
            throw new MissingMethodException(type.FullName, ".ctor");
        }

        private static SecureString ConvertToSecureString(Dictionary<string, object> parameters)
        {
            if (!parameters.ContainsKey("AsPlainText")) throw new NotSupportedException("ConvertTo-SecureString without -AsPlainText");
            var secure = new SecureString();
            foreach (char c in (string)parameters["String"]) secure.AppendChar(c);
            secure.MakeReadOnly();
            return secure;
        }

        /// <summary>
        /// Writes the certificate with its private key (and, with BuildChain, the issuers this
        /// machine finds) to a PKCS#12 file under the password. AES256_SHA256 protects the key with
        /// PBES2 (AES-256-CBC, PBKDF2 with HMAC-SHA256), TripleDES_SHA1 with 3DES; the certificates
        /// are encrypted with 3DES either way.
        /// </summary>
        private static FileInfo ExportPfxCertificate(Dictionary<string, object> parameters)
        {
            var certificate = (X509Certificate2)parameters["Cert"];
            string password = new NetworkCredential(string.Empty, (SecureString)parameters["Password"]).Password;
            var chain = new List<X509Certificate2> { certificate };
            object chainOption;
            if (parameters.TryGetValue("ChainOption", out chainOption) && string.Equals((string)chainOption, "BuildChain", StringComparison.OrdinalIgnoreCase))
            {
                var x509Chain = new X509Chain();
                x509Chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                x509Chain.Build(certificate);
                chain.AddRange(x509Chain.ChainElements.Cast<X509ChainElement>().Skip(1).Select(e => e.Certificate));
            }

            object algorithm;
            parameters.TryGetValue("CryptoAlgorithmOption", out algorithm);
            var builder = new Pkcs12StoreBuilder().SetUseDerEncoding(true).SetCertAlgorithm(PkcsObjectIdentifiers.PbeWithShaAnd3KeyTripleDesCbc);
            switch (((string)algorithm ?? "TripleDES_SHA1").ToUpperInvariant())
            {
                case "AES256_SHA256":
                    builder.SetKeyAlgorithm(NistObjectIdentifiers.IdAes256Cbc, PkcsObjectIdentifiers.IdHmacWithSha256);
                    break;
                case "TRIPLEDES_SHA1":
                    builder.SetKeyAlgorithm(PkcsObjectIdentifiers.PbeWithShaAnd3KeyTripleDesCbc);
                    break;
                default:
                    throw new ArgumentException("Unknown -CryptoAlgorithmOption " + algorithm);
            }
            Pkcs12Store store = builder.Build();
            string alias = string.IsNullOrEmpty(certificate.FriendlyName) ? certificate.Thumbprint : certificate.FriendlyName;
            store.SetKeyEntry(alias, new AsymmetricKeyEntry(DotNetUtilities.GetKeyPair(certificate.PrivateKey).Private),
                chain.Select(c => new X509CertificateEntry(DotNetUtilities.FromX509Certificate(c))).ToArray());

            string path = (string)parameters["FilePath"];
            using (var file = File.Create(path))
            {
                store.Save(file, password.ToCharArray(), new SecureRandom());
            }
            return new FileInfo(path);
        }
    }
}
