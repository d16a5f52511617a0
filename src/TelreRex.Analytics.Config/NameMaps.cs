/*
 * Writes detector settings, automation triggers and automation actions as JSON objects carrying a
 * type tag, and reads them back into the right concrete class by that tag. Each of the three
 * static name classes holds a type-to-tag dictionary and a reverse tag-to-type dictionary built
 * from it. On writing, a write converter looks up the tag for the value's runtime type, emits it
 * as the first property, then appends the value's own serialized properties. On reading, a
 * TaggedReadConverter subclass loads the object, resolves the tag through the matching TryGetType,
 * creates that type and populates it. The write converters remove themselves from the serializer's
 * shared converter list while writing and add themselves back afterwards.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TelreRex.Analytics.Core;

namespace TelreRex.Analytics.Config
{
    /// <summary>
    /// Maps each detector settings type to the tag stored under DetectorType; tags must stay unique
    /// because the reverse map is built from them.
    /// </summary>
    internal static class DetectorName
    {
        /// <summary>
        /// JSON key for detector tags, used both when writing and when the read converter looks up
        /// json[DetectorType]; saved JSON under a different key reads back as null.
        /// </summary>
        public const string PropertyName = "DetectorType";
        /// <summary>
        /// The tag strings, not the class names, are what get stored; renaming a value stops JSON
        /// saved with the old string from resolving in TryGetType, so that object reads as null.
        /// </summary>
        public const string Motion = "Motion";
        public const string Face = "Face";
        public const string Human = "Human";
        public const string Intrusion = "Intrusion";
        public const string ObjectRemoved = "ObjectRemoved";
        public const string ObjectLeft = "ObjectLeft";
        public const string LineCrossing = "LineCrossing";
        public const string Heatmap = "Heatmap";
        public const string Sabotage = "Sabotage";
        public const string Counter = "Counter";
        public const string Fire = "Fire";
        public const string Smoke = "Smoke";
        public const string LoudSound = "LoudSound";
        public const string Speed = "Speed";
        public const string FaceRecognition = "FaceRecognition";
        public const string HiddenFace = "HiddenFace";
        public const string Activity = "Activity";
        public const string Object = "Object";
        public const string ObjectClass = "ObjectClass";
        public const string SmokingControl = "SmokingControl";
        public const string RoomControl = "RoomControl";
        public const string DeviceControl = "DeviceControl";
        public const string PersonalControl = "PersonalControl";
        public const string HardhatControl = "HardhatControl";
        public const string ZoneControl = "ZoneControl";
        public const string QRCode = "QRCode";
        public const string TagCode = "TagCode";
        public const string LicensePlateRecognition = "LicensePlateRecognition";
        public const string WagonRecognition = "WagonRecognition";

        /// <summary>
        /// A settings type missing here is written without a tag.
        /// </summary>
        private static readonly IReadOnlyDictionary< Type, string > TypeMap = new Dictionary< Type, string >
        {
            [ typeof( MotionDetectorSettings ) ] = Motion,
            [ typeof( FaceDetectorSettings ) ] = Face,
            [ typeof( HumanDetectorSettings ) ] = Human,
            [ typeof( IntrusionDetectorSettings ) ] = Intrusion,
            [ typeof( ObjectRemovedDetectorSettings ) ] = ObjectRemoved,
            [ typeof( ObjectLeftDetectorSettings ) ] = ObjectLeft,
            [ typeof( CrossLineDetectorSettings ) ] = LineCrossing,
            [ typeof( HeatmapDetectorSettings ) ] = Heatmap,
            [ typeof( SabotageDetectorSettings ) ] = Sabotage,
            [ typeof( CounterDetectorSettings ) ] = Counter,
            [ typeof( FireDetectorSettings ) ] = Fire,
            [ typeof( SmokeDetectorSettings ) ] = Smoke,
            [ typeof( LoudSoundDetectorSettings ) ] = LoudSound,
            [ typeof( SpeedDetectorSettings ) ] = Speed,
            [ typeof( FaceRecognizerSettings ) ] = FaceRecognition,
            [ typeof( HiddenFaceDetectorSettings ) ] = HiddenFace,
            [ typeof( ActivityDetectorSettings ) ] = Activity,
            [ typeof( ObjectDetectorSettings ) ] = Object,
            [ typeof( ObjectClassDetectorSettings ) ] = ObjectClass,
            [ typeof( SmokingControlDetectorSettings ) ] = SmokingControl,
            [ typeof( RoomControlDetectorSettings ) ] = RoomControl,
            [ typeof( DeviceControlDetectorSettings ) ] = DeviceControl,
            [ typeof( PersonalControlDetectorSettings ) ] = PersonalControl,
            [ typeof( HardhatControlDetectorSettings ) ] = HardhatControl,
            [ typeof( ZoneControlDetectorSettings ) ] = ZoneControl,
            [ typeof( QRDetectorSettings ) ] = QRCode,
            [ typeof( TagDetectorSettings ) ] = TagCode,
            [ typeof( LicensePlateRecognitionDetectorSettings ) ] = LicensePlateRecognition,
            [ typeof( WagonRecognitionDetectorSettings ) ] = WagonRecognition
        };

        /// <summary>
        /// Built from TypeMap, so a tag appears here only if a type maps to it.
        /// </summary>
        private static readonly IReadOnlyDictionary< string, Type > NameMap
            = Collections.CreateReverseDictionary( TypeMap );

        /// <summary>
        /// Looks up the exact runtime type; a class deriving from a mapped type, such as a subclass
        /// of MotionDetectorSettings, is not a key here, so it returns false and the object is
        /// written untagged.
        /// </summary>
        public static bool TryGetName( Type detectorType, out string detectorName )
            => TypeMap.TryGetValue( detectorType, out detectorName );

        /// <summary>
        /// Passed as the TypeLookup of DetectorTypesReadConverter, which only calls it with a
        /// non-null string because its pattern match requires a string tag; false means the object
        /// reads as null.
        /// </summary>
        public static bool TryGetType( string detectorName, out Type detectorType )
            => NameMap.TryGetValue( detectorName, out detectorType );
    }

    /// <summary>
    /// Same pattern for triggers, tagged under TriggerType.
    /// </summary>
    internal static class TriggerName
    {
        /// <summary>
        /// JSON key for trigger tags; it differs from the detector and action keys, so each
        /// converter finds only its own tag.
        /// </summary>
        public const string PropertyName = "TriggerType";
        /// <summary>
        /// Several stored strings differ from the class names: PersonGroupTrigger is written as
        /// "GroupTrigger" and NotRecognizedPersonTrigger as "NotRecognizedTrigger", so the stored
        /// JSON matches these constants, not the type names.
        /// </summary>
        public const string GroupTrigger = "GroupTrigger";
        public const string ExcludeGroupTrigger = "ExcludeGroupTrigger";
        public const string PersonTrigger = "PersonTrigger";
        public const string ExcludePersonGroupsTrigger = "ExcludePersonGroupsTrigger";
        public const string NotRecognizedTrigger = "NotRecognizedTrigger";
        public const string FakeFaceDetectedTrigger = "FakeFaceDetectedTrigger";
        public const string LineCrossedIn = "LineCrossedIn";
        public const string LineCrossedOut = "LineCrossedOut";
        public const string IntrusionEntered = "IntrusionEntered";
        public const string IntrusionExited = "IntrusionExited";
        public const string FaceDetected = "FaceDetected";
        public const string HumanDetected = "HumanDetected";
        public const string ObjectDetected = "ObjectDetected";
        /// <summary>
        /// These two strings are also detector tags; they do not clash because detectors keep
        /// theirs under DetectorType and resolve them through a separate map.
        /// </summary>
        public const string ObjectRemoved = "ObjectRemoved";
        public const string ObjectLeft = "ObjectLeft";
        public const string CounterIn = "CounterIn";
        public const string CounterOut = "CounterOut";
        public const string FireDetected = "FireDetected";
        public const string SmokeDetected = "SmokeDetected";
        public const string LoudSoundDetected = "LoudSoundDetected";
        public const string LowSpeed = "LowSpeed";
        public const string HighSpeed = "HighSpeed";
        public const string WrongDirection = "WrongDirection";
        public const string ZoneInactive = "ZoneInactive";
        public const string FaceHidden = "FaceHidden";
        public const string WagonNumberRecognized = "WagonNumberRecognized";
        public const string CarTrigger = "CarTrigger";
        public const string CarGroupTrigger = "CarGroupTrigger";
        public const string ExcludeCarGroupTrigger = "ExcludeCarGroupTrigger";
        public const string CarDetectedTrigger = "CarDetectedTrigger";
        public const string NumberNotRecognizedTrigger = "NumberNotRecognizedTrigger";
        public const string CarFromCountryTrigger = "CarFromCountryTrigger";
        public const string NoFaceMaskTrigger = "NoFaceMaskTrigger";
        public const string HumanInDangerTrigger = "HumanInDangerTrigger";
        public const string MinObjectViolatedTrigger = "MinObjectViolatedTrigger";
        public const string MaxObjectViolatedTrigger = "MaxObjectViolatedTrigger";
        public const string ObstacleAppearedTrigger = "ObstacleAppearedTrigger";
        public const string ObstacleDisappearedTrigger = "ObstacleDisappearedTrigger";
        public const string DeviceActivatedTrigger = "DeviceActivatedTrigger";
        public const string DeviceInactivatedTrigger = "DeviceInactivatedTrigger";
        public const string DefocusTrigger = "DefocusTrigger";
        public const string FlashTrigger = "FlashTrigger";
        public const string DarkenTrigger = "DarkenTrigger";
        public const string ContainsWildcardTrigger = "ContainsWildcardTrigger";
        public const string NotContainsWildcardTrigger = "NotContainsWildcardTrigger";
        public const string MatchRegexTrigger = "MatchRegexTrigger";
        public const string SmokingDetectedTrigger = "SmokingDetectedTrigger";

        /// <summary>
        /// A type missing here is written with no TriggerType property.
        /// </summary>
        private static readonly IReadOnlyDictionary< Type, string > TypeMap = new Dictionary< Type, string >
        {
            [ typeof( PersonGroupTrigger ) ] = GroupTrigger,
            [ typeof( ExcludePersonGroupTrigger ) ] = ExcludeGroupTrigger,
            [ typeof( PersonTrigger ) ] = PersonTrigger,
            [ typeof( ExcludePersonGroupsTrigger ) ] = ExcludePersonGroupsTrigger,
            [ typeof( NotRecognizedPersonTrigger ) ] = NotRecognizedTrigger,
            [ typeof( FakeFaceDetectedTrigger ) ] = FakeFaceDetectedTrigger,
            [ typeof( LineCrossedInTrigger ) ] = LineCrossedIn,
            [ typeof( LineCrossedOutTrigger ) ] = LineCrossedOut,
            [ typeof( IntrusionEnteredTrigger ) ] = IntrusionEntered,
            [ typeof( IntrusionExitedTrigger ) ] = IntrusionExited,
            [ typeof( FaceDetectedTrigger ) ] = FaceDetected,
            [ typeof( HumanDetectedTrigger ) ] = HumanDetected,
            [ typeof( ObjectDetectedTrigger ) ] = ObjectDetected,
            [ typeof( ObjectRemovedTrigger ) ] = ObjectRemoved,
            [ typeof( ObjectLeftTrigger ) ] = ObjectLeft,
            [ typeof( CounterInTrigger ) ] = CounterIn,
            [ typeof( CounterOutTrigger ) ] = CounterOut,
            [ typeof( FireDetectedTrigger ) ] = FireDetected,
            [ typeof( SmokeDetectedTrigger ) ] = SmokeDetected,
            [ typeof( LoudSoundDetectedTrigger ) ] = LoudSoundDetected,
            [ typeof( LowSpeedTrigger ) ] = LowSpeed,
            [ typeof( HighSpeedTrigger ) ] = HighSpeed,
            [ typeof( WrongDirectionTrigger ) ] = WrongDirection,
            [ typeof( ZoneInactiveTrigger ) ] = ZoneInactive,
            [ typeof( FaceHiddenTrigger ) ] = FaceHidden,
            [ typeof( WagonNumberRecognizedTrigger ) ] = WagonNumberRecognized,
            [ typeof( CarTrigger ) ] = CarTrigger,
            [ typeof( CarGroupTrigger ) ] = CarGroupTrigger,
            [ typeof( ExcludeCarGroupTrigger ) ] = ExcludeCarGroupTrigger,
            [ typeof( CarDetectedTrigger ) ] = CarDetectedTrigger,
            [ typeof( NumberNotRecognizedTrigger ) ] = NumberNotRecognizedTrigger,
            [ typeof( CarFromCountryTrigger ) ] = CarFromCountryTrigger,
            [ typeof( NoFaceMaskTrigger ) ] = NoFaceMaskTrigger,
            [ typeof( HumanInDangerTrigger ) ] = HumanInDangerTrigger,
            [ typeof( MinObjectViolatedTrigger ) ] = MinObjectViolatedTrigger,
            [ typeof( MaxObjectViolatedTrigger ) ] = MaxObjectViolatedTrigger,
            [ typeof( ObstacleAppearedTrigger ) ] = ObstacleAppearedTrigger,
            [ typeof( ObstacleDisappearedTrigger ) ] = ObstacleDisappearedTrigger,
            [ typeof( DeviceActivatedTrigger ) ] = DeviceActivatedTrigger,
            [ typeof( DeviceInactivatedTrigger ) ] = DeviceInactivatedTrigger,
            [ typeof( DefocusTrigger ) ] = DefocusTrigger,
            [ typeof( FlashTrigger ) ] = FlashTrigger,
            [ typeof( DarkenTrigger ) ] = DarkenTrigger,
            [ typeof( ContainsWildcardTrigger ) ] = ContainsWildcardTrigger,
            [ typeof( NotContainsWildcardTrigger ) ] = NotContainsWildcardTrigger,
            [ typeof( MatchRegexTrigger ) ] = MatchRegexTrigger,
            [ typeof( SmokingDetectedTrigger ) ] = SmokingDetectedTrigger
        };

        /// <summary>
        /// Reverse of the trigger TypeMap, consulted by AutomationTriggerReadConverter to turn a
        /// stored TriggerType string back into a type.
        /// </summary>
        private static readonly IReadOnlyDictionary< string, Type > NameMap
            = Collections.CreateReverseDictionary( TypeMap );

        /// <summary>
        /// Exact-type lookup, so an unmapped implementation of IAutomationTrigger is written
        /// without TriggerType.
        /// </summary>
        public static bool TryGetName( Type type, out string name )
            => TypeMap.TryGetValue( type, out name );
        /// <summary>
        /// False for any name not in NameMap, which makes the read converter return null for that
        /// trigger.
        /// </summary>
        public static bool TryGetType( string name, out Type type )
            => NameMap.TryGetValue( name, out type );
    }

    /// <summary>
    /// Same pattern for actions, tagged under ActionType; only RaiseEventAction is known.
    /// </summary>
    internal static class ActionName
    {
        /// <summary>
        /// With only one mapped type, any other IAutomationAction implementation is written without
        /// ActionType and reads back as null.
        /// </summary>
        public const string PropertyName = "ActionType";
        public const string RaiseEventAction = "RaiseEventAction";

        private static readonly IReadOnlyDictionary< Type, string > TypeMap = new Dictionary< Type, string >
        {
            [ typeof( RaiseEventAction ) ] = RaiseEventAction,
        };
        /// <summary>
        /// Holds a single entry, "RaiseEventAction" to its type.
        /// </summary>
        private static readonly IReadOnlyDictionary< string, Type > NameMap
            = Collections.CreateReverseDictionary( TypeMap );

        /// <summary>
        /// True only for exactly RaiseEventAction, not for classes derived from it.
        /// </summary>
        public static bool TryGetName( Type type, out string name )
            => TypeMap.TryGetValue( type, out name );
        public static bool TryGetType( string name, out Type type )
            => NameMap.TryGetValue( name, out type );
    }

    /// <summary>
    /// Reading side of the tag converters: the tag names the type to create and the rest of the
    /// object fills it. A missing or unknown tag reads as null, as bad input does in the other
    /// converters. Only the base type is read here; a concrete type matches the write converter
    /// that follows in the list, which tags it on writing.
    /// </summary>
    internal abstract class TaggedReadConverter
        : JsonConverter
    {
        /// <summary>
        /// Matches the signature of the TryGetType methods, so each subclass passes a name class's
        /// method group straight to the base constructor.
        /// </summary>
        protected delegate bool TypeLookup( string name, out Type type );

        /// <summary>
        /// Compared by equality in CanConvert, so only this exact declared type is read here.
        /// </summary>
        private readonly Type _baseType;
        private readonly string _propertyName;
        /// <summary>
        /// Resolves the tag string to the type to instantiate; a false result ends reading with
        /// null.
        /// </summary>
        private readonly TypeLookup _tryGetType;

        protected TaggedReadConverter( Type baseType, string propertyName, TypeLookup tryGetType )
        {
            _baseType = baseType;
            _propertyName = propertyName;
            _tryGetType = tryGetType;
        }

        /// <summary>
        /// A property declared as a concrete type does not match and is read by the serializer's
        /// normal path without any tag lookup.
        /// </summary>
        public override bool CanConvert( Type objectType ) => objectType == _baseType;

        public override object ReadJson( JsonReader reader, Type objectType, object existingValue,
            JsonSerializer serializer )
        {
            // Handled before JObject.Load, which expects an object token, so a JSON null reads as
            // null instead of reaching the tag lookup.
            if (reader.TokenType == JsonToken.Null)
                return null;

            // Loading the whole object first lets the tag sit anywhere in it;
            // {"X":1,"DetectorType":"Motion"} still resolves to MotionDetectorSettings.
            JObject json = JObject.Load( reader );
            // The tag must be a JSON string: "DetectorType":5 loads as a JValue holding a number,
            // fails the pattern and yields null, as does a missing property or an unknown name.
            if (!(json[ _propertyName ] is JValue { Value: string name }) || !_tryGetType( name, out Type type ))
                return null;

            // The tag itself matches no member and is skipped while populating.
            object value = Activator.CreateInstance( type );
            // A fresh reader over the loaded object feeds Populate, and reusing the same
            // serializer keeps its converters and settings for nested members.
            serializer.Populate( json.CreateReader(), value );
            return value;
        }

        /// <summary>
        /// Never reached through the serializer, since CanWrite is false.
        /// </summary>
        public override void WriteJson( JsonWriter writer, object value, JsonSerializer serializer )
            => throw new NotSupportedException();

        /// <summary>
        /// False, so writing never goes through this converter; tags are added only by the write
        /// converters.
        /// </summary>
        public override bool CanWrite { get; } = false;
    }
    /// <summary>
    /// Reads properties declared as DetectorSettings, resolving the DetectorType tag through
    /// DetectorName.
    /// </summary>
    internal class DetectorTypesReadConverter
        : TaggedReadConverter
    {
        /// <summary>
        /// Binds the base type, tag key and lookup that TaggedReadConverter uses.
        /// </summary>
        public DetectorTypesReadConverter()
            : base( typeof( DetectorSettings ), DetectorName.PropertyName, DetectorName.TryGetType ) {}
    }
    /// <summary>
    /// Reads properties declared as IAutomationTrigger, resolving the TriggerType tag through
    /// TriggerName.
    /// </summary>
    internal class AutomationTriggerReadConverter
        : TaggedReadConverter
    {
        public AutomationTriggerReadConverter()
            : base( typeof( IAutomationTrigger ), TriggerName.PropertyName, TriggerName.TryGetType ) {}
    }
    /// <summary>
    /// Reads properties declared as IAutomationAction, resolving the ActionType tag through
    /// ActionName.
    /// </summary>
    internal class AutomationActionReadConverter
        : TaggedReadConverter
    {
        public AutomationActionReadConverter()
            : base( typeof( IAutomationAction ), ActionName.PropertyName, ActionName.TryGetType ) {}
    }

    //allows to apply saved detector types when upgrade TelreRex.Analytics.Core
    internal class DetectorTypesWriteConverter
        : JsonConverter
    {
        /// <summary>
        /// False, so reading is left to DetectorTypesReadConverter for the base type and to normal
        /// deserialization for concrete types.
        /// </summary>
        public override bool CanRead { get; } = false;

        public override bool CanConvert( Type objectType )
        {
            // The base type itself is excluded, so only concrete or derived types get a tag.
            if (objectType == typeof( DetectorSettings ))
                return false;

            // True for every subclass, including ones missing from TypeMap; those go through
            // WriteJson but get no tag.
            return typeof( DetectorSettings ).IsAssignableFrom( objectType );
        }

        public override void WriteJson( JsonWriter writer, object value, JsonSerializer serializer )
        {
            // The runtime type, not the declared one, picks the tag, so a MotionDetectorSettings
            // held in a DetectorSettings property is still tagged "Motion".
            var type = value.GetType();
            // Built separately so the tag can be placed ahead of the value's own properties.
            var jsonWrapper = new JObject();

            // The wrapper is still empty, so the tag becomes its first property, giving output
            // such as {"DetectorType":"Motion", followed by the settings' own properties}.
            if (DetectorName.TryGetName( type, out string detectorName ))
                jsonWrapper.AddFirst( new JProperty( DetectorName.PropertyName, detectorName ) );

            // Removes itself before serializing the same value again; without this, FromObject
            // would call this converter and recurse without end.
            bool removed = serializer.Converters.Remove( this );
            // The finally block below depends on this try so the converter list is restored on
            // every exit.
            try
            {
                // Assumes the value serializes to an object; its properties are copied after the
                // tag.
                JToken settings = JToken.FromObject( value, serializer );
                // The children of a serialized object are its properties, which move into the
                // wrapper in their original order after the tag.
                foreach (JToken child in settings.Children())
                    jsonWrapper.Add( child );
                // The finished wrapper is written as one object, so the tag and the properties
                // reach the writer together.
                jsonWrapper.WriteTo( writer );
            }
            finally
            {
                // Re-added only if it was removed, so the shared converter list ends up as it
                // started even when serialization throws.
                if (removed)
                    serializer.Converters.Add( this );
            }
        }

        /// <summary>
        /// CanRead is false, so the serializer does not call this when reading.
        /// </summary>
        public override object ReadJson( JsonReader reader, Type objectType, object existingValue,
            JsonSerializer serializer )
            => throw new NotSupportedException();

        /// <summary>
        /// True, so the serializer hands every matching subclass to WriteJson.
        /// </summary>
        public override bool CanWrite { get; } = true;
    }
    /// <summary>
    /// Tags IAutomationTrigger implementations on writing, mirroring DetectorTypesWriteConverter.
    /// </summary>
    internal class AutomationTriggerWriteConverter
        : JsonConverter
    {
        /// <summary>
        /// False; properties declared as IAutomationTrigger are read by
        /// AutomationTriggerReadConverter.
        /// </summary>
        public override bool CanRead { get; } = false;

        public override bool CanConvert( Type objectType )
        {
            // The interface itself is excluded; only implementing types are tagged.
            if (objectType == typeof( IAutomationTrigger ))
                return false;

            // Any implementing class matches, including ones missing from the trigger TypeMap,
            // which are written untagged.
            return typeof( IAutomationTrigger ).IsAssignableFrom( objectType );
        }

        /// <summary>
        /// Same steps as the detector writer: tag first, then the serialized properties, with this
        /// converter removed during the inner serialization.
        /// </summary>
        public override void WriteJson( JsonWriter writer, object value, JsonSerializer serializer )
        {
            // The runtime type picks the tag, so a LowSpeedTrigger held as IAutomationTrigger is
            // written with "LowSpeed".
            var type = value.GetType();
            var jsonWrapper = new JObject();

            // The tag goes in first so it precedes every property copied below.
            if (TriggerName.TryGetName( type, out string triggerName ))
                jsonWrapper.AddFirst( new JProperty( TriggerName.PropertyName, triggerName ) );

            // Temporarily removed to avoid recursing into this converter; restored in finally.
            bool removed = serializer.Converters.Remove( this );
            try
            {
                // Serializes with this converter absent, so the value's members are written by the
                // normal path and nested converters still apply.
                JToken settings = JToken.FromObject( value, serializer );
                foreach (JToken child in settings.Children())
                    jsonWrapper.Add( child );
                // Writes the tagged object in one call once all properties are copied.
                jsonWrapper.WriteTo( writer );
            }
            finally
            {
                // Adds it back only when Remove succeeded, so a converter that was not in the list
                // is not added.
                if (removed)
                    serializer.Converters.Add( this );
            }
        }

        /// <summary>
        /// Not called by the serializer, since CanRead is false.
        /// </summary>
        public override object ReadJson( JsonReader reader, Type objectType, object existingValue,
            JsonSerializer serializer ) => throw new NotSupportedException();

        /// <summary>
        /// True, so matching trigger implementations are always routed through WriteJson.
        /// </summary>
        public override bool CanWrite { get; } = true;
    }
    /// <summary>
    /// Tags IAutomationAction implementations on writing; only RaiseEventAction has a tag, so any
    /// other action is written untagged.
    /// </summary>
    internal class AutomationActionWriteConverter
        : JsonConverter
    {
        /// <summary>
        /// False; reading of IAutomationAction properties goes through
        /// AutomationActionReadConverter.
        /// </summary>
        public override bool CanRead { get; } = false;

        public override bool CanConvert( Type objectType )
        {
            // The interface itself is excluded; only implementing types are tagged.
            if (objectType == typeof( IAutomationAction ))
                return false;

            // True for any implementing class, whether or not ActionName maps it.
            return typeof( IAutomationAction ).IsAssignableFrom( objectType );
        }

        /// <summary>
        /// Same steps as the other writers: tag first, then the value's own properties, with this
        /// converter removed while they are serialized.
        /// </summary>
        public override void WriteJson( JsonWriter writer, object value, JsonSerializer serializer )
        {
            // Runtime type used for the lookup; only exactly RaiseEventAction matches.
            var type = value.GetType();
            var jsonWrapper = new JObject();

            // For RaiseEventAction the output starts {"ActionType":"RaiseEventAction", ...}; for
            // any other type no ActionType is added.
            if (ActionName.TryGetName( type, out string actionName ))
                jsonWrapper.AddFirst( new JProperty( ActionName.PropertyName, actionName ) );

            // Temporarily removed to avoid recursing into this converter; restored in finally.
            bool removed = serializer.Converters.Remove( this );
            try
            {
                // Serialized while this converter is absent from the list, so this call is not
                // routed back into WriteJson.
                JToken settings = JToken.FromObject( value, serializer );
                foreach (JToken child in settings.Children())
                    jsonWrapper.Add( child );
                // Emits the wrapper object, tag first.
                jsonWrapper.WriteTo( writer );
            }
            finally
            {
                // Restoring only on a successful Remove leaves the shared converter list as it was
                // before the call, even if serialization threw.
                if (removed)
                    serializer.Converters.Add( this );
            }
        }

        /// <summary>
        /// Not called by the serializer, since CanRead is false.
        /// </summary>
        public override object ReadJson( JsonReader reader, Type objectType, object existingValue,
            JsonSerializer serializer ) => throw new NotSupportedException();

        /// <summary>
        /// True, so every matching action is written through WriteJson.
        /// </summary>
        public override bool CanWrite { get; } = true;
    }
}
