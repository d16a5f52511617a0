/*
 * Normalises a channel source URI to scheme, host, port and a numeric channel path, returning null
 * for anything unparseable.
 */
using System;

namespace COMServer.Analytics.Events
{
    public static class MarkerConverter
    {
        public static string ConvertMarker(this string markerString)
        {
            if (string.IsNullOrEmpty(markerString))
                return null;

            try
            {
                Uri uri = new Uri(markerString);
                var channelId = int.Parse(uri.AbsolutePath.TrimStart('/'));
                return GetMarker(uri.Scheme, uri.Host, uri.Port, channelId);
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static string GetMarker(string scheme, string host, int port, int channelId) => $"{scheme}://{host}:{port}/{channelId}";
    }
}
