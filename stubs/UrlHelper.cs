// Stand-in for the host program's URL helper.
using System;
using System.Text.RegularExpressions;

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class UrlHelper
    {
        private static readonly Regex AbsoluteUrl = new Regex(@"[a-zA-Z][a-zA-Z0-9+.-]*://\S+");

        // The absolute URL that the text holds, or null when it holds none.
        public static Uri ExtractUrl(string text)
        {
            var match = text == null ? null : AbsoluteUrl.Match(text);
            return match != null && match.Success && Uri.TryCreate(match.Value, UriKind.Absolute, out var uri) ? uri : null;
        }
    }
}
