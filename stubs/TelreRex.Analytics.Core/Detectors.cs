// Stand-in for the analytics server's core library (TelreRex.Analytics.Core), which cannot be had
// here: only what TelreRex.Analytics.Config uses. The drawing members let its Color, PointF, SizeF,
// RectangleF and byte[,] converters take part when a configuration is saved and read.
using System.Drawing;

namespace TelreRex.Analytics.Core
{
    public abstract class DetectorSettings
    {
        public byte[,] Mask { get; set; }
        public RectangleF Area { get; set; }
        public SizeF MinObjectSize { get; set; }
        public Color Color { get; set; }
    }

    public class CrossLineDetectorSettings : DetectorSettings
    {
        public PointF Begin { get; set; }
        public PointF End { get; set; }
    }

    public class FaceRecognizerSettings : DetectorSettings { }
    public class MotionDetectorSettings : DetectorSettings { }
    public class FaceDetectorSettings : DetectorSettings { }
    public class HumanDetectorSettings : DetectorSettings { }
    public class IntrusionDetectorSettings : DetectorSettings { }
    public class ObjectRemovedDetectorSettings : DetectorSettings { }
    public class ObjectLeftDetectorSettings : DetectorSettings { }
    public class HeatmapDetectorSettings : DetectorSettings { }
    public class SabotageDetectorSettings : DetectorSettings { }
    public class CounterDetectorSettings : DetectorSettings { }
    public class FireDetectorSettings : DetectorSettings { }
    public class SmokeDetectorSettings : DetectorSettings { }
    public class LoudSoundDetectorSettings : DetectorSettings { }
    public class SpeedDetectorSettings : DetectorSettings { }
    public class HiddenFaceDetectorSettings : DetectorSettings { }
    public class ActivityDetectorSettings : DetectorSettings { }
    public class ObjectDetectorSettings : DetectorSettings { }
    public class ObjectClassDetectorSettings : DetectorSettings { }
    public class SmokingControlDetectorSettings : DetectorSettings { }
    public class RoomControlDetectorSettings : DetectorSettings { }
    public class DeviceControlDetectorSettings : DetectorSettings { }
    public class PersonalControlDetectorSettings : DetectorSettings { }
    public class HardhatControlDetectorSettings : DetectorSettings { }
    public class ZoneControlDetectorSettings : DetectorSettings { }
    public class QRDetectorSettings : DetectorSettings { }
    public class TagDetectorSettings : DetectorSettings { }
    public class LicensePlateRecognitionDetectorSettings : DetectorSettings { }
    public class WagonRecognitionDetectorSettings : DetectorSettings { }
}
