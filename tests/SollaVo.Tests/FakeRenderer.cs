// Stand-in for a DLNA renderer: serves a description and answers SOAP actions on loopback.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml.Linq;

namespace SollaVo.Tests
{
    /// <summary>
    /// Answers any GET with its device description and each POSTed SOAP action with a minimal
    /// response. It keeps the transport state and position between calls and records every action
    /// with its request path.
    /// </summary>
    class FakeRenderer : IDisposable
    {
        /// <summary>
        /// The AVTransport control URL is relative ("av") and the RenderingControl one absolute
        /// ("/rc"), so the device has to resolve both kinds.
        /// </summary>
        public const string Description = "<root xmlns=\"urn:schemas-upnp-org:device-1-0\"><device><friendlyName>Den &amp; TV</friendlyName><manufacturer>Acme</manufacturer><modelName>R1</modelName><serviceList>"
            + "<service><serviceType>urn:schemas-upnp-org:service:AVTransport:1</serviceType><controlURL>av</controlURL></service>"
            + "<service><serviceType>urn:schemas-upnp-org:service:RenderingControl:1</serviceType><controlURL>/rc</controlURL></service></serviceList></device></root>";
        readonly HttpListener _listener = new HttpListener();
        /// <summary>
        /// Accessed under a lock on itself, because requests are handled on listener callbacks
        /// while tests read it.
        /// </summary>
        public readonly List<(string Path, XElement Action)> Actions = new();
        /// <summary>
        /// State and RelTime start as no media at position zero. Tests set them to steer what the
        /// device sees when it polls.
        /// </summary>
        public string Url, State = "NO_MEDIA_PRESENT", RelTime = "0:00:00";

        public FakeRenderer()
        {
            // Binding port 0 briefly finds a free port number, which is then released for
            // HttpListener to use.
            var tcp = new TcpListener(IPAddress.Loopback, 0);
            tcp.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)tcp.LocalEndpoint).Port}/";
            tcp.Stop();
            _listener.Prefixes.Add(Url);
            _listener.Start();
            _listener.BeginGetContext(Serve, null);
        }

        public int Count(string action) { lock (Actions) return Actions.Count(a => a.Action.Name.LocalName == action); }

        public XElement Last(string action) { lock (Actions) return Actions.Last(a => a.Action.Name.LocalName == action).Action; }

        void Serve(IAsyncResult result)
        {
            HttpListenerContext c;
            // The next accept is queued right after this one, so requests keep being served. Once
            // the listener is closed EndGetContext throws and serving stops.
            try { c = _listener.EndGetContext(result); _listener.BeginGetContext(Serve, null); }
            catch (Exception) { return; }
            var reply = Description;
            if (c.Request.HttpMethod == "POST")
            {
                // SOAPACTION has the form "service#Action". The part before '#' is the namespace
                // and the part after it is the action name, used to find the action element in the
                // body.
                var type = c.Request.Headers["SOAPACTION"].Trim('"').Split('#');
                var a = XElement.Parse(new StreamReader(c.Request.InputStream).ReadToEnd()).Descendants(XName.Get(type[1], type[0])).Single();
                lock (Actions) Actions.Add((c.Request.Url.AbsolutePath, a));
                var inner = "";
                switch (type[1])
                {
                    // Loading leaves the transport STOPPED until Play, and Seek stores its target
                    // as the new RelTime. TrackDuration is always one minute.
                    case "SetAVTransportURI": State = "STOPPED"; break;
                    case "Play": State = "PLAYING"; break;
                    case "Stop": State = "STOPPED"; break;
                    case "Seek": RelTime = (string)a.Element("Target"); break;
                    case "GetPositionInfo": inner = $"<RelTime>{RelTime}</RelTime><TrackDuration>0:01:00</TrackDuration>"; break;
                    case "GetTransportInfo": inner = $"<CurrentTransportState>{State}</CurrentTransportState>"; break;
                }
                // The reply element is the action name plus "Response", in the service's
                // namespace.
                reply = $"<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body><u:{type[1]}Response xmlns:u=\"{type[0]}\">{inner}</u:{type[1]}Response></s:Body></s:Envelope>";
            }
            var bytes = Encoding.UTF8.GetBytes(reply);
            c.Response.OutputStream.Write(bytes);
            c.Response.Close();
        }

        public void Dispose() => _listener.Close();
    }
}
