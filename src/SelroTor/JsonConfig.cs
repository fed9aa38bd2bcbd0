/*
 * Holds the download site URL and the optional proxy settings, stored as JSON with
 * Newtonsoft.Json. ToString produces the indented JSON that is written to disk, and the string
 * constructor parses it back. BaseUrl and IsProxy give Download the values it uses.
 */
using System;
using System.Linq;
using Newtonsoft.Json;

namespace SelroTor
{
    [Serializable]
    public class JsonConfig
    {
        public const string DefaultUrl = "https://downloads.example/MAJ/";

        public String UrlSite { get; set; }
        public Proxy Proxy { get; set; }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.Indented);
        }

        public bool IsProxy()
        {
            // A server alone or a port alone counts as a proxy; only a null object, or a blank
            // server together with port 0, means none.
            if (Proxy == null || (String.IsNullOrWhiteSpace(Proxy.Server) && Proxy.Port == 0))
            {
                return false;
            }
            return true;
        }

        public String BaseUrl()
        {
            String Str = DefaultUrl;
            if (!String.IsNullOrWhiteSpace(UrlSite))
            {
                Str = UrlSite;
            }

            // Guarantees a trailing slash so file names can be appended directly: a site ending in
            // MAJ becomes MAJ/.
            if(Str.Last()!='/')
            {
                Str += "/";
            }

            return Str;
        }

        public JsonConfig()
        {
            UrlSite = DefaultUrl;
            Proxy = new Proxy();
        }

        public JsonConfig(String Src)
        {
            // Deserialization goes through the parameterless constructor, so keys missing from the
            // JSON keep their defaults, while an explicit null stays null.
            var cfg = JsonConvert.DeserializeObject<JsonConfig>(Src);
            UrlSite = cfg.UrlSite;
            Proxy = cfg.Proxy;
        }
    }

    [Serializable]
    public class Proxy
    {
        public String Server { get; set; }
        public int Port { get; set; }
        public String User { get; set; }
        public String Password { get; set; }
    }
}
