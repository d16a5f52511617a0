using System;

namespace COMServer.Analytics.Events;

public static class MarkerConverter
{
    public static string ConvertMarker(this string markerString)
    {
        if (string.IsNullOrEmpty(markerString))
            return null;
            
        try
        {
            var uri = new Uri(markerString);
            var channelString = uri.AbsolutePath.TrimStart('/');
            // int.Parse throws for a path that is not one integer, such as "5/6", and the catch
            // turns that into null; Uri.Port supplies the scheme's default port when none is
            // written.
            var resultMarker = GetMarker(uri.Scheme, uri.Host, uri.Port, int.Parse(channelString));
            return resultMarker;
        }
        catch (Exception)
        {
            return null;
        }
    }
    
    static string GetMarker(string scheme, string host, int port, int channelId) 
        => $"{scheme}://{host}:{port}/{channelId}";
}
