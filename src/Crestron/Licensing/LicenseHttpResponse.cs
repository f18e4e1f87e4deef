/*
 * The answer an ILicenseTransport gives for one GET: the HTTP status code and the body text.
 */
namespace EvvoNia.Crestron.Licensing
{
    /// <summary>Resposta HTTP devolvida pelo transporte da licença.</summary>
    public sealed class LicenseHttpResponse
    {
        public LicenseHttpResponse(int statusCode, string body)
        {
            StatusCode = statusCode;
            Body = body;
        }

        public int StatusCode { get; }
        public string Body { get; }
    }
}
