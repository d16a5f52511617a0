// Stand-in for the analytics server's core library (TelreRex.Analytics.Core), which cannot be had
// here: only what TelreRex.Analytics.Config uses.
namespace TelreRex.Analytics.Core
{
    public interface IAutomationTrigger { }

    public interface IAutomationAction { }

    public class RaiseEventAction : IAutomationAction { }

    public class PersonGroupTrigger : IAutomationTrigger { }
    public class ExcludePersonGroupTrigger : IAutomationTrigger { }
    public class PersonTrigger : IAutomationTrigger { }
    public class ExcludePersonGroupsTrigger : IAutomationTrigger { }
    public class NotRecognizedPersonTrigger : IAutomationTrigger { }
    public class FakeFaceDetectedTrigger : IAutomationTrigger { }
    public class LineCrossedInTrigger : IAutomationTrigger { }
    public class LineCrossedOutTrigger : IAutomationTrigger { }
    public class IntrusionEnteredTrigger : IAutomationTrigger { }
    public class IntrusionExitedTrigger : IAutomationTrigger { }
    public class FaceDetectedTrigger : IAutomationTrigger { }
    public class HumanDetectedTrigger : IAutomationTrigger { }
    public class ObjectDetectedTrigger : IAutomationTrigger { }
    public class ObjectRemovedTrigger : IAutomationTrigger { }
    public class ObjectLeftTrigger : IAutomationTrigger { }
    public class CounterInTrigger : IAutomationTrigger { }
    public class CounterOutTrigger : IAutomationTrigger { }
    public class FireDetectedTrigger : IAutomationTrigger { }
    public class SmokeDetectedTrigger : IAutomationTrigger { }
    public class LoudSoundDetectedTrigger : IAutomationTrigger { }
    public class LowSpeedTrigger : IAutomationTrigger { }
    public class HighSpeedTrigger : IAutomationTrigger { }
    public class WrongDirectionTrigger : IAutomationTrigger { }
    public class ZoneInactiveTrigger : IAutomationTrigger { }
    public class FaceHiddenTrigger : IAutomationTrigger { }
    public class WagonNumberRecognizedTrigger : IAutomationTrigger { }
    public class CarTrigger : IAutomationTrigger { }
    public class CarGroupTrigger : IAutomationTrigger { }
    public class ExcludeCarGroupTrigger : IAutomationTrigger { }
    public class CarDetectedTrigger : IAutomationTrigger { }
    public class NumberNotRecognizedTrigger : IAutomationTrigger { }
    public class CarFromCountryTrigger : IAutomationTrigger { }
    public class NoFaceMaskTrigger : IAutomationTrigger { }
    public class HumanInDangerTrigger : IAutomationTrigger { }
    public class MinObjectViolatedTrigger : IAutomationTrigger { }
    public class MaxObjectViolatedTrigger : IAutomationTrigger { }
    public class ObstacleAppearedTrigger : IAutomationTrigger { }
    public class ObstacleDisappearedTrigger : IAutomationTrigger { }
    public class DeviceActivatedTrigger : IAutomationTrigger { }
    public class DeviceInactivatedTrigger : IAutomationTrigger { }
    public class DefocusTrigger : IAutomationTrigger { }
    public class FlashTrigger : IAutomationTrigger { }
    public class DarkenTrigger : IAutomationTrigger { }
    public class ContainsWildcardTrigger : IAutomationTrigger { }
    public class NotContainsWildcardTrigger : IAutomationTrigger { }
    public class MatchRegexTrigger : IAutomationTrigger { }
    public class SmokingDetectedTrigger : IAutomationTrigger { }
}
