using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace PriviLia.Services.Util
{
    /// <summary>
    /// Classe contenente la Whitelist dei server supportati da Ixranix
    /// 
    /// Aggiungere dei server semplicemente aggiungendo alla lista dei server supportati SERVERS.
    /// </summary>
    internal static class IxranixWhiteList
    {
        // Lista dei server supportati
        private static IList<IxranixServer> SERVERS= new List<IxranixServer>
        {
            new IxranixServer(@"https://portal-test\.example/?"),
            new IxranixServer(@"https://portal\.example/?"),
            new IxranixServer(@"https://([a-z0-9]+[.])*authmobile\.example/?"),
            new IxranixServer(@"https://([a-z0-9]+[.])*authinfo\.example/?")
        };


        /// <summary>
        /// Metodo che restituisce true se l'url in input risulta essere tra quelli supportati
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        public static bool IsWhiteListed(string url)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri))
            {
                return false;
            }
            string origin = uri.Scheme + "://" + uri.Host;
            foreach (string u in SERVERS.Select(x => x.Url))
            {
                Regex reg = new Regex("^(?:" + u + ")$", RegexOptions.Compiled | RegexOptions.IgnoreCase);
                if (reg.IsMatch(origin))
                {
                    return true;
                }
            }
            return false;
        }
    }

    /// <summary>
    /// Classe che identifica un server
    /// </summary>
    class IxranixServer
    {
        /// <summary>
        /// Url del server
        /// </summary>
        public string Url { get; set; }

        /// <summary>
        /// Indica la volontà di abilitare il controllo SSL sul server, di default è a true.
        /// </summary>
        public bool SSLCheckEnabled { get; set; } = true;

        public IxranixServer(string url, bool sSLCheckEnabled = true)
        {
            Url = url;
            SSLCheckEnabled = sSLCheckEnabled;
        }

        public override bool Equals(object obj)
        {
            var server = obj as IxranixServer;
            return server != null &&
                   Url == server.Url;
        }

        public override int GetHashCode()
        {
            return -1915121810 + EqualityComparer<string>.Default.GetHashCode(Url);
        }
    }
}
