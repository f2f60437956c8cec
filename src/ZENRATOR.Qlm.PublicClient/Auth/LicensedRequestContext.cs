using System.Net.Http;

namespace ZENRATOR.Qlm.PublicClient.Auth
{
    /// <summary>
    /// The per-request licensed context the licensed methods attach so the header handler
    /// stamps <c>ActivationKey</c>/<c>ComputerKey</c> on EXACTLY that request. Carried as an
    /// <see cref="HttpRequestMessage.Properties"/> entry — the request's own metadata — so an
    /// unlicensed request is never stamped from ambient/global session state.
    /// </summary>
    /// <remarks>
    /// One well-known key string is shared by the attaching methods and the
    /// <see cref="ZenratorHeaderInjectingHandler"/> that reads it.
    /// </remarks>
    internal sealed class LicensedRequestContext : ILicensedRequestContext
    {
        /// <summary>
        /// Attach and TryGet must use this same key. A request attached under any other key is
        /// treated as unlicensed.
        /// </summary>
        internal const string RequestPropertyKey = "ZENRATOR.Qlm.PublicClient.LicensedRequestContext";

        internal LicensedRequestContext(string activationKey, string computerKey)
        {
            // Null keys become empty strings, so readers never see null from this type.
            ActivationKey = activationKey ?? string.Empty;
            ComputerKey = computerKey ?? string.Empty;
        }

        public string ActivationKey { get; }

        public string ComputerKey { get; }

        internal static void Attach(HttpRequestMessage request, ILicensedRequestContext context)
        {
            // The indexer overwrites an earlier context, so attaching twice leaves only the last
            // one.
            request.Properties[RequestPropertyKey] = context;
        }

        internal static bool TryGet(HttpRequestMessage request, out ILicensedRequestContext? context)
        {
            // A value stored under this key that is not an ILicensedRequestContext counts as
            // absent and yields false.
            if (request.Properties.TryGetValue(RequestPropertyKey, out object? value)
                && value is ILicensedRequestContext found)
            {
                context = found;
                return true;
            }

            context = null;
            return false;
        }
    }
}
