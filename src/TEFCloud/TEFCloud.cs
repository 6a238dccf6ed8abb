/*
 * Calls four operations of a SOAP 1.1 service. It builds each request envelope with LINQ to XML,
 * posts it over one HttpClient shared by all instances, and reads the operation's result element
 * from the reply. The public methods only hand their arguments, in order, to Invocar as named
 * child elements, and Invocar does the whole exchange and blocks until it ends. The address is
 * read from the application properties once, when the object is built.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Xml.Linq;

namespace VelnoTo.Droid.TEFCloud
{
    /// <summary>
    /// Client of Credibanco's TEFCloud web service (SOAP 1.1, namespace http://tempuri.org/). On the
    /// phone this was the proxy generated from the service's WSDL; this one writes the envelope by
    /// hand. Calls are synchronous and return the operation's result; a SOAP fault or an HTTP error
    /// throws, as a generated proxy does.
    /// </summary>
    public class TEFCloud
    {
        private const string Ns = "http://tempuri.org/";
        private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        private static readonly XNamespace Tem = Ns;
        /// <summary>
        /// Static, so every instance and call reuses one client and its connections; its default
        /// timeout of 100 seconds applies to each call.
        /// </summary>
        private static readonly HttpClient client = new HttpClient();

        /// <summary>The service's address, from the setting UrlTEFCloud.</summary>
        public string Url { get; set; }

        public TEFCloud()
        {
            object url = null;
            if (Xamarin.Forms.Application.Current != null)
            {
                Xamarin.Forms.Application.Current.Properties.TryGetValue("UrlTEFCloud", out url);
            }
            // With no current application or no UrlTEFCloud key, url stays null and
            // Convert.ToString turns it into an empty string, so Url stays empty until a caller
            // assigns it.
            Url = Convert.ToString(url);
        }

        public string Token(string codigoUnico, string usuario, string pass)
        {
            return Invocar("Token", ("codigoUnico", codigoUnico), ("usuario", usuario), ("pass", pass));
        }

        public string DatosCompra(string codigoUnico, string idTransaccion, string data, string token, string sobreescribir)
        {
            return Invocar("DatosCompra", ("codigoUnico", codigoUnico), ("idTransaccion", idTransaccion),
                ("data", data), ("token", token), ("sobreescribir", sobreescribir));
        }

        public string Respuesta(string codigoUnico, string idTransaccion, string token)
        {
            return Invocar("Respuesta", ("codigoUnico", codigoUnico), ("idTransaccion", idTransaccion), ("token", token));
        }

        public string BorrarTransaccion(string codigoUnico, string idTransaccion, string token)
        {
            return Invocar("BorrarTransaccion", ("codigoUnico", codigoUnico), ("idTransaccion", idTransaccion), ("token", token));
        }

        /// <summary>
        /// For Token("A", "u", null) the body holds a Token element with codigoUnico A and usuario
        /// u and no pass element. The service namespace is declared as the default on the operation
        /// element, so the parameter elements carry no prefix.
        /// </summary>
        private string Invocar(string operacion, params (string Nombre, string Valor)[] parametros)
        {
            // A null parameter is left out of the envelope, as a generated proxy does.
            XDocument envelope = new XDocument(
                new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", Soap.NamespaceName),
                    new XElement(Soap + "Body",
                        new XElement(Tem + operacion, new XAttribute("xmlns", Ns),
                            parametros.Where(p => p.Valor != null).Select(p => new XElement(Tem + p.Nombre, p.Valor))))));

            using (HttpRequestMessage peticion = new HttpRequestMessage(HttpMethod.Post, Url))
            {
                // Serialized without indentation and sent as text/xml in UTF-8, as SOAP 1.1
                // expects.
                peticion.Content = new StringContent(envelope.ToString(SaveOptions.DisableFormatting), Encoding.UTF8, "text/xml");
                peticion.Headers.Add("SOAPAction", "\"" + Ns + operacion + "\"");

                // Blocks the calling thread until the reply has been read; GetResult rethrows a
                // failure as itself rather than as an AggregateException.
                using (HttpResponseMessage respuesta = client.SendAsync(peticion).GetAwaiter().GetResult())
                {
                    string texto = respuesta.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    XDocument documento = null;
                    // A body that is not XML leaves documento null instead of throwing here, so
                    // the HTTP status still gets checked.
                    try { documento = XDocument.Parse(texto); } catch (System.Xml.XmlException) { }

                    // The fault is looked for before the status because a SOAP 1.1 service sends
                    // faults with an error status, and checking the status first would hide
                    // faultstring. faultstring is unqualified in SOAP 1.1; when it is missing, the
                    // message ends after the colon.
                    XElement fault = documento?.Descendants(Soap + "Fault").FirstOrDefault();
                    if (fault != null)
                    {
                        throw new InvalidOperationException("TEFCloud " + operacion + ": " + (string)fault.Element("faultstring"));
                    }
                    respuesta.EnsureSuccessStatusCode();
                    if (documento == null)
                    {
                        throw new InvalidOperationException("TEFCloud " + operacion + ": the reply is not XML");
                    }

                    XElement resultado = documento.Descendants(Tem + (operacion + "Response")).Elements(Tem + (operacion + "Result")).FirstOrDefault();
                    // A missing Response or Result element gives null; otherwise Value joins all
                    // text inside the result, so any nested markup loses its tags.
                    return resultado == null ? null : resultado.Value;
                }
            }
        }
    }
}
