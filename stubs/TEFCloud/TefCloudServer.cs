// Stands in for Credibanco's TEFCloud payment service (it drives card terminals and is not rebuilt):
// a SOAP 1.1 endpoint on 127.0.0.1 with Token, DatosCompra, Respuesta and BorrarTransaccion. It
// gives tokens only for the terminal credentials it was started with and keeps purchases in memory.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace TEFCloudStub
{
    public sealed class TefCloudServer : IDisposable
    {
        private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        private static readonly XNamespace Tem = "http://tempuri.org/";

        private readonly string codigoUnico, usuario, password;
        private readonly ConcurrentDictionary<string, bool> tokens = new ConcurrentDictionary<string, bool>();
        private readonly ConcurrentDictionary<string, string> compras = new ConcurrentDictionary<string, string>();
        private HttpListener listener;

        public TefCloudServer(string codigoUnico, string usuario, string password)
        {
            this.codigoUnico = codigoUnico;
            this.usuario = usuario;
            this.password = password;
        }

        /// <summary>The endpoint, e.g. http://127.0.0.1:PORT/TEFCloud.asmx; null before Start.</summary>
        public string Url { get; private set; }

        /// <summary>Listens on 127.0.0.1 at port; 0 takes a free port.</summary>
        public void Start(int port)
        {
            for (int intento = 0; ; intento++)
            {
                int elegido = port != 0 ? port : PuertoLibre();
                listener = new HttpListener();
                listener.Prefixes.Add("http://127.0.0.1:" + elegido + "/");
                try { listener.Start(); }
                catch (HttpListenerException) when (port == 0 && intento < 5) { continue; }
                Url = "http://127.0.0.1:" + elegido + "/TEFCloud.asmx";
                break;
            }
            HttpListener activo = listener;
            new Thread(() => Escuchar(activo)) { IsBackground = true, Name = "TEFCloudStub" }.Start();
        }

        public void Dispose()
        {
            listener?.Close();
        }

        private static int PuertoLibre()
        {
            TcpListener tcp = new TcpListener(IPAddress.Loopback, 0);
            tcp.Start();
            int puerto = ((IPEndPoint)tcp.LocalEndpoint).Port;
            tcp.Stop();
            return puerto;
        }

        private void Escuchar(HttpListener activo)
        {
            while (activo.IsListening)
            {
                HttpListenerContext contexto;
                try { contexto = activo.GetContext(); }
                catch (Exception) { return; }
                Task.Run(() => Atender(contexto));
            }
        }

        private void Atender(HttpListenerContext contexto)
        {
            int estadoHttp = 200;
            XElement cuerpo;
            try
            {
                if (contexto.Request.HttpMethod != "POST" || !contexto.Request.Url.AbsolutePath.EndsWith("/TEFCloud.asmx", StringComparison.OrdinalIgnoreCase))
                {
                    contexto.Response.StatusCode = 404;
                    contexto.Response.Close();
                    return;
                }
                XDocument peticion;
                using (StreamReader lector = new StreamReader(contexto.Request.InputStream, Encoding.UTF8))
                {
                    peticion = XDocument.Parse(lector.ReadToEnd());
                }
                XElement operacion = peticion.Root.Element(Soap + "Body")?.Elements().FirstOrDefault();
                string accion = (contexto.Request.Headers["SOAPAction"] ?? "").Trim('"');
                if (operacion == null || operacion.Name.Namespace != Tem || accion != Tem.NamespaceName + operacion.Name.LocalName)
                {
                    throw new ArgumentException("The SOAPAction header \"" + accion + "\" does not match an operation of this service in the request body.");
                }
                Func<string, string> p = nombre => (string)operacion.Element(Tem + nombre) ?? "";
                string resultado = Operar(operacion.Name.LocalName, p);
                cuerpo = new XElement(Tem + (operacion.Name.LocalName + "Response"),
                    new XElement(Tem + (operacion.Name.LocalName + "Result"), resultado));
            }
            catch (Exception ex)
            {
                estadoHttp = 500;
                cuerpo = new XElement(Soap + "Fault", new XElement("faultcode", "soap:Client"), new XElement("faultstring", ex.Message));
            }

            XDocument respuesta = new XDocument(new XElement(Soap + "Envelope",
                new XAttribute(XNamespace.Xmlns + "soap", Soap.NamespaceName), new XElement(Soap + "Body", cuerpo)));
            byte[] bytes = Encoding.UTF8.GetBytes(respuesta.ToString(SaveOptions.DisableFormatting));
            contexto.Response.StatusCode = estadoHttp;
            contexto.Response.ContentType = "text/xml; charset=utf-8";
            contexto.Response.ContentLength64 = bytes.Length;
            contexto.Response.OutputStream.Write(bytes, 0, bytes.Length);
            contexto.Response.Close();
        }

        private string Operar(string operacion, Func<string, string> p)
        {
            if (operacion == "Token")
            {
                if (p("codigoUnico") != codigoUnico || p("usuario") != usuario || p("pass") != password)
                {
                    return "";
                }
                string token = Guid.NewGuid().ToString("N");
                tokens[token] = true;
                return token;
            }
            if (operacion != "DatosCompra" && operacion != "Respuesta" && operacion != "BorrarTransaccion")
            {
                throw new ArgumentException("Unknown operation " + operacion + ".");
            }
            if (p("codigoUnico") != codigoUnico || !tokens.ContainsKey(p("token")))
            {
                return "estado:01,mensaje:token invalido";
            }
            string id = p("idTransaccion");
            string data;
            switch (operacion)
            {
                case "DatosCompra":
                    if (p("sobreescribir") == "S")
                        compras[id] = p("data");
                    else if (!compras.TryAdd(id, p("data")))
                        return "estado:03,idTransaccion:" + id + ",mensaje:la transaccion ya existe";
                    return "estado:00,idTransaccion:" + id + ",mensaje:datos de compra recibidos";
                case "Respuesta":
                    if (!compras.TryGetValue(id, out data))
                        return "estado:02,idTransaccion:" + id + ",mensaje:transaccion no existe";
                    return "estado:00,idTransaccion:" + id + (data == "" ? "" : "," + data);
                default:
                    if (!compras.TryRemove(id, out data))
                        return "estado:02,idTransaccion:" + id + ",mensaje:transaccion no existe";
                    return "estado:00,idTransaccion:" + id + ",mensaje:transaccion borrada";
            }
        }
    }
}
