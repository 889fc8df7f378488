using System.Collections.Generic;

namespace torneTec.Bus.Common.BusDataAccessSupporter.Palladion
{
    /// <summary>
    /// The entity types of the FlexRay data model, named with the data structure first ("KMatrixFrame",
    /// "BusCfgOutPort"), and what each one is a subtype of.
    /// </summary>
    internal static class EntityTypes
    {
        private static readonly string[] DataStructures = { "KMatrix", "BusCfg" };

        private static readonly Dictionary<string, string> BaseTypes = new Dictionary<string, string>
        {
            { "Root", "Element" },
            { "ProjectSettings", "Element" },
            { "AbstractNamedElement", "Element" },
            { "AbstractPort", "Element" },
            { "OutPort", "AbstractPort" },
            { "InPort", "AbstractPort" },
            { "SignalInstance", "Element" },
            { "TransmissionModeTiming", "Element" },
            { "TransmissionModeDeclaration", "Element" },
        };

        /// <summary>
        /// Gets whether a type is another one or one of its subtypes.
        /// </summary>
        internal static bool IsA(string typeName, string baseTypeName)
        {
            for (string type = typeName; type != null; type = BaseType(type))
            {
                if (type == baseTypeName)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Gets the type under which a type takes part in relations: its topmost base type below the element types,
        /// so that "KMatrixOutPort" links as "KMatrixAbstractPort".
        /// </summary>
        internal static string RelationType(string typeName)
        {
            string type = typeName;
            string baseType = BaseType(type);
            while (baseType != null && BaseType(baseType) != null && !baseType.EndsWith("AbstractNamedElement"))
            {
                type = baseType;
                baseType = BaseType(type);
            }

            return type;
        }

        private static string BaseType(string typeName)
        {
            foreach (string dataStructure in DataStructures)
            {
                if (typeName.StartsWith(dataStructure))
                {
                    string type = typeName.Substring(dataStructure.Length);
                    string baseType;
                    if (type == "Element")
                    {
                        return null;
                    }

                    return dataStructure + (BaseTypes.TryGetValue(type, out baseType) ? baseType : "AbstractNamedElement");
                }
            }

            return null;
        }
    }
}
