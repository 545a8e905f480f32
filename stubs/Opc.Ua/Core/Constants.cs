// Stand-in for the OPC Foundation UA .NET Standard SDK (Opc.Ua): Attributes, well-known ids (Objects, ObjectIds, ObjectTypeIds, ReferenceTypeIds, BrowseNames, EventNotifiers) and enums. Plain in-process behaviour.
namespace Opc.Ua
{
    public static partial class Attributes
    {
        public const uint NodeId = 1;
        public const uint NodeClass = 2;
        public const uint BrowseName = 3;
        public const uint DisplayName = 4;
        public const uint Description = 5;
        public const uint WriteMask = 6;
        public const uint UserWriteMask = 7;
        public const uint IsAbstract = 8;
        public const uint Symmetric = 9;
        public const uint InverseName = 10;
        public const uint ContainsNoLoops = 11;
        public const uint EventNotifier = 12;
        public const uint Value = 13;
        public const uint DataType = 14;
        public const uint ValueRank = 15;
        public const uint ArrayDimensions = 16;
        public const uint AccessLevel = 17;
        public const uint UserAccessLevel = 18;
        public const uint MinimumSamplingInterval = 19;
        public const uint Historizing = 20;
        public const uint Executable = 21;
        public const uint UserExecutable = 22;

        /// <summary>
        /// Ids above 22, such as 24 for RolePermissions, fall to 0 and give false here, unlike the
        /// SDK, which accepts them for their node classes. NodeClass.Unspecified also gives false
        /// even for NodeId through UserWriteMask (0xFF &amp; 0 is 0), where the SDK returns true
        /// for any class. A known pair works as in the SDK: Variable with Value gives classes 2|16
        /// = 18, and 18 &amp; 2 = 2, so true.
        /// </summary>
        public static bool IsValid(global::Opc.Ua.NodeClass nodeClass, uint attributeId)
        {
            const int Object = 1, Variable = 2, Method = 4, ObjectType = 8, VariableType = 16, ReferenceType = 32, View = 128;
            int classes = attributeId switch
            {
                >= NodeId and <= UserWriteMask => 0xFF,
                IsAbstract => ObjectType | VariableType | ReferenceType | 64,
                Symmetric or InverseName => ReferenceType,
                ContainsNoLoops => View,
                EventNotifier => Object | View,
                >= Value and <= ArrayDimensions => Variable | VariableType,
                >= AccessLevel and <= Historizing => Variable,
                Executable or UserExecutable => Method,
                _ => 0
            };
            return (classes & (int)nodeClass) != 0;
        }
    }

    public static partial class Objects
    {
        public const uint RootFolder = 84;
        public const uint ObjectsFolder = 85;
        public const uint TypesFolder = 86;
        public const uint ViewsFolder = 87;
        public const uint Server = 2253;
        public const uint WellKnownRole_Anonymous = 15644;
        public const uint WellKnownRole_AuthenticatedUser = 15656;
        public const uint WellKnownRole_SecurityAdmin = 15704;
        public const uint WellKnownRole_ConfigureAdmin = 15716;
    }

    public static partial class ObjectIds
    {
        public static readonly NodeId RootFolder = new NodeId(Objects.RootFolder);
        public static readonly NodeId ObjectsFolder = new NodeId(Objects.ObjectsFolder);
        public static readonly NodeId TypesFolder = new NodeId(Objects.TypesFolder);
        public static readonly NodeId ViewsFolder = new NodeId(Objects.ViewsFolder);
        public static readonly NodeId Server = new NodeId(Objects.Server);
        public static readonly NodeId WellKnownRole_Anonymous = new NodeId(Objects.WellKnownRole_Anonymous);
        public static readonly NodeId WellKnownRole_AuthenticatedUser = new NodeId(Objects.WellKnownRole_AuthenticatedUser);
        public static readonly NodeId WellKnownRole_SecurityAdmin = new NodeId(Objects.WellKnownRole_SecurityAdmin);
        public static readonly NodeId WellKnownRole_ConfigureAdmin = new NodeId(Objects.WellKnownRole_ConfigureAdmin);
    }

    public static partial class ObjectTypeIds
    {
        public static readonly NodeId BaseObjectType = new NodeId(58);
        public static readonly NodeId FolderType = new NodeId(61);
        public static readonly NodeId ServerType = new NodeId(2004);
    }

    public static partial class ReferenceTypeIds
    {
        public static readonly NodeId References = new NodeId(31);
        public static readonly NodeId HierarchicalReferences = new NodeId(33);
        public static readonly NodeId Organizes = new NodeId(35);
        public static readonly NodeId HasEventSource = new NodeId(36);
        public static readonly NodeId HasTypeDefinition = new NodeId(40);
        public static readonly NodeId HasSubtype = new NodeId(45);
        public static readonly NodeId HasProperty = new NodeId(46);
        public static readonly NodeId HasComponent = new NodeId(47);
        public static readonly NodeId HasNotifier = new NodeId(48);
    }

    public static partial class BrowseNames
    {
        public const string Root = "Root";
        public const string Objects = "Objects";
        public const string Types = "Types";
        public const string Views = "Views";
        public const string Server = "Server";
    }

    public static partial class EventNotifiers
    {
        public const byte None = 0;
        public const byte SubscribeToEvents = 1;
    }

    public enum ApplicationType
    {
        Server = 0,
        Client = 1,
        ClientAndServer = 2,
        DiscoveryServer = 3
    }

    [Flags]
    public enum AttributeWriteMask : uint
    {
        None = 0
    }

    public enum BrowseDirection
    {
        Forward = 0,
        Inverse = 1,
        Both = 2,
        Invalid = 3
    }

    [Flags]
    public enum BrowseResultMask
    {
        None = 0,
        ReferenceTypeId = 1,
        IsForward = 2,
        NodeClass = 4,
        BrowseName = 8,
        DisplayName = 16,
        TypeDefinition = 32,
        All = 63
    }

    /// <summary>
    /// High is 900 and Low is 100 in this stub, unlike the SDK, where High is 800 and Low is 200
    /// and Min, MediumLow, MediumHigh and Max also exist.
    /// </summary>
    public enum EventSeverity
    {
        Low = 100,
        Medium = 500,
        High = 900
    }

    public enum MessageSecurityMode
    {
        Invalid = 0,
        None = 1,
        Sign = 2,
        SignAndEncrypt = 3
    }

    [Flags]
    public enum ModelChangeStructureVerbMask
    {
        NodeAdded = 1,
        NodeDeleted = 2,
        ReferenceAdded = 4,
        ReferenceDeleted = 8,
        DataTypeChanged = 16
    }

    public enum MonitoringMode
    {
        Disabled = 0,
        Sampling = 1,
        Reporting = 2
    }

    [Flags]
    public enum NodeClass
    {
        Unspecified = 0,
        Object = 1,
        Variable = 2,
        Method = 4,
        ObjectType = 8,
        VariableType = 16,
        ReferenceType = 32,
        DataType = 64,
        View = 128
    }

    [Flags]
    public enum PermissionType : uint
    {
        None = 0,
        Browse = 1,
        Read = 32,
        Write = 64
    }

    public enum TimestampsToReturn
    {
        Source = 0,
        Server = 1,
        Both = 2,
        Neither = 3,
        Invalid = 4
    }

    public enum UserTokenType
    {
        Anonymous = 0,
        UserName = 1,
        Certificate = 2
    }
}
