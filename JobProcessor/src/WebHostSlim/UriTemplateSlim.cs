/*
 * Parses a template string once into literal and {variable} path segments plus query key/value
 * pairs, then reuses those parsed pieces both to build a request Uri from named values and to test
 * an incoming Uri against the template. BindByName substitutes values into the stored segments and
 * pairs. Match walks the candidate path segment by segment, collects variables into a
 * case-insensitive NameValueCollection and wraps it in UriTemplateMatchSlim. Both rely on
 * VariableName to tell a variable from a literal.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;

namespace ElteLix.PrintAgent.WebHostSlim
{
    /// <summary>
    /// A UriTemplate such as "customers/{customerCode}/logs?filename={filename}": binds values into a
    /// Uri (client side) and matches a request Uri against the template (server side).
    /// </summary>
    public class UriTemplateSlim
    {
        /// <summary>
        /// Path part of the template with its slashes trimmed; empty segments from doubled slashes
        /// are dropped, so "a//b" and "/a/b/" both give two segments.
        /// </summary>
        private readonly string[] pathSegments;
        private readonly List<KeyValuePair<string, string>> query = new List<KeyValuePair<string, string>>();

        public UriTemplateSlim(string template)
        {
            var q = template.IndexOf('?');
            var path = q < 0 ? template : template.Substring(0, q);
            pathSegments = path.Trim('/').Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            if (q >= 0)
            {
                foreach (var pair in template.Substring(q + 1).Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    // Each pair splits at its first '=' only; a pair with no '=' keeps an empty
                    // value and so never counts as a variable.
                    var eq = pair.IndexOf('=');
                    query.Add(eq < 0
                        ? new KeyValuePair<string, string>(pair, string.Empty)
                        : new KeyValuePair<string, string>(pair.Substring(0, eq), pair.Substring(eq + 1)));
                }
            }
            PathSegmentVariableNames = pathSegments.Select(VariableName).Where(x => x != null).ToList().AsReadOnly();
            QueryValueVariableNames = query.Select(x => VariableName(x.Value)).Where(x => x != null).ToList().AsReadOnly();
        }

        public IList<string> PathSegmentVariableNames { get; }

        public IList<string> QueryValueVariableNames { get; }

        /// <summary>
        /// The values are used as given (ChannelManager escapes them); a null query value leaves its
        /// pair out.
        /// </summary>
        public Uri BindByName(Uri baseAddress, IDictionary<string, string> parameters)
        {
            string Value(string name)
            {
                // Parameter names are matched case-insensitively by a linear scan over the keys,
                // so "CustomerCode" fills {customerCode}.
                var key = parameters.Keys.FirstOrDefault(k => string.Equals(k, name, StringComparison.OrdinalIgnoreCase));
                return key == null ? null : parameters[key];
            }

            // A path variable with no value throws FormatException, whereas a query variable
            // without a value only drops its pair.
            var path = string.Join("/", pathSegments.Select(s => VariableName(s) is string name
                ? Value(name) ?? throw new FormatException("The UriTemplate variable '" + name + "' has no value.")
                : s));
            var pairs = query.Select(p => VariableName(p.Value) is string name
                    ? (Value(name) is string v ? p.Key + "=" + v : null)
                    : p.Key + "=" + p.Value)
                .Where(x => x != null).ToList();

            var uri = baseAddress.AbsoluteUri.TrimEnd('/') + "/" + path;
            if (pairs.Count > 0)
            {
                uri += "?" + string.Join("&", pairs);
            }
            return new Uri(uri);
        }

        /// <summary>
        /// Returns null when the path of the candidate below the base address does not fit the template.
        /// </summary>
        public UriTemplateMatchSlim Match(Uri baseAddress, Uri candidate)
        {
            var basePath = baseAddress.AbsolutePath.TrimEnd('/');
            var candidatePath = candidate.AbsolutePath;
            if (!candidatePath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            // Example: base path "/svc" and candidate "/svc/customers/A%20B/logs" leave three
            // segments, which match "customers/{customerCode}/logs" with customerCode bound to "A
            // B".
            var segments = candidatePath.Substring(basePath.Length).Trim('/').Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            if (segments.Length != pathSegments.Length)
            {
                return null;
            }

            var bound = new NameValueCollection(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < segments.Length; i++)
            {
                var name = VariableName(pathSegments[i]);
                // Literal segments are compared after unescaping and ignoring case, so "Logs"
                // matches "logs".
                if (name != null)
                {
                    bound.Add(name, Uri.UnescapeDataString(segments[i]));
                }
                else if (!string.Equals(pathSegments[i], Uri.UnescapeDataString(segments[i]), StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }
            }

            var queryValues = System.Web.HttpUtility.ParseQueryString(candidate.Query);
            // Only template pairs whose value is a variable are bound; literal template pairs and
            // extra candidate keys are not checked, and an absent key leaves its variable unbound.
            foreach (var p in query)
            {
                var name = VariableName(p.Value);
                if (name != null && queryValues[p.Key] != null)
                {
                    bound.Add(name, queryValues[p.Key]);
                }
            }

            return new UriTemplateMatchSlim(this, bound);
        }

        /// <summary>
        /// A segment is a variable only when braced with at least one character inside: "{id}"
        /// gives "id", while "{}" or "id" give null.
        /// </summary>
        private static string VariableName(string segment)
        {
            return segment.Length > 2 && segment[0] == '{' && segment[segment.Length - 1] == '}'
                ? segment.Substring(1, segment.Length - 2)
                : null;
        }
    }

    public class UriTemplateMatchSlim
    {
        public UriTemplateMatchSlim(UriTemplateSlim template, NameValueCollection boundVariables)
        {
            Template = template;
            BoundVariables = boundVariables;
        }

        public UriTemplateSlim Template { get; }

        public NameValueCollection BoundVariables { get; }
    }
}
