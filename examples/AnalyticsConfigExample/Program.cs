// Loads the analytics configuration through AppConfiguration (written with defaults when there is
// none), adds a detector, a trigger and an action to channel 1 of a clone, saves the clone with
// TryUpdate and prints the file it wrote.
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using TelreRex.Analytics.Config;
using TelreRex.Analytics.Core;
using TelreRex.Analytics.Core.Configuration;

var configuration = new AppConfiguration();

ServerConfig clone = configuration.GetCurrentConfigClone();
var channel = new ChannelConfig();
channel.Detectors.Add(new CrossLineDetectorSettings
{
    Begin = new PointF(0.1f, 0.5f),
    End = new PointF(0.9f, 0.5f),
    Color = Color.Orange,
    Mask = new byte[,] { { 1, 1 }, { 0, 1 } }
});
channel.Triggers.Add(new LineCrossedInTrigger());
channel.Actions.Add(new RaiseEventAction());
clone.Channels[1] = channel;

if (!configuration.TryUpdate(clone))
    return 1;

string home = Environment.GetEnvironmentVariable(RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "ProgramData" : "HOME");
Console.WriteLine(File.ReadAllText(Path.Combine(home, "Torlarex", "Analytics", "server_config.json")));
return 0;
