// Stand-in for Adobe's Swagger C# client (not the real product): maps fixed public hosts to loopback URLs.
// STUB_HOSTS="name=url;name=url": a URL whose host is listed gets its scheme, host and port replaced by the mapped URL.
using System;
using System.Text.RegularExpressions;

namespace IO.Swagger.Client
{
    public static class StubHosts
    {
        public static string Map(string url)
        {
            Match m = Regex.Match(url ?? "", @"^[a-zA-Z][a-zA-Z0-9+.-]*://(?:[^/?#@]*@)?([^/?#:]+)(?::\d+)?");
            if (!m.Success) return url;
            foreach (string pair in (Environment.GetEnvironmentVariable("STUB_HOSTS") ?? "").Split(';'))
            {
                int i = pair.IndexOf('=');
                if (i > 0 && string.Equals(pair.Substring(0, i).Trim(), m.Groups[1].Value, StringComparison.OrdinalIgnoreCase))
                    return pair.Substring(i + 1).Trim().TrimEnd('/') + url.Substring(m.Length);
            }
            return url;
        }
    }
}
