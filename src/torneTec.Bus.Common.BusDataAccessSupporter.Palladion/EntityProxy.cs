using System;
using System.Collections.Generic;
using System.Reflection;
using TorneTec.Hbc.Data;
using torneTec.Bus.Common.BusDataAccessSupporterBase.Interfaces.Common;

namespace torneTec.Bus.Common.BusDataAccessSupporter.Palladion
{
    /// <summary>
    /// Implements the interfaces of the FlexRay data model from their member names, so that each attribute has one
    /// accessor and each relation one pair of sides, whichever entity interface names them:
    /// an entity type (e.g. <c>IKMatrixFrame</c>) is an <see cref="EntitySet"/> of the type its name gives;
    /// <c>IDataAccessor&lt;T&gt;</c> members are the attributes of that name;
    /// <c>IsParentOfX</c> and <c>IsChildOfX</c> are the two sides of the relation between this type and X, which see only
    /// the elements of X; any other relation (<c>ECUFrameRef</c>, <c>RelatedHILFrameOnTheSecondChannel</c>) is a link from
    /// this element to the ones it names.
    /// </summary>
    internal class EntityProxy : DispatchProxy
    {
        private const string ParentPrefix = "IsParentOf";
        private const string ChildPrefix = "IsChildOf";

        private readonly Dictionary<string, object> members = new Dictionary<string, object>();
        private DataTable table;
        private string typeName;
        private EntitySet entitySet;

        internal static T Create<T>(DataTable table, string typeName)
        {
            return (T)Create(typeof(T), table, typeName);
        }

        /// <inheritdoc/>
        protected override object Invoke(MethodInfo targetMethod, object[] args)
        {
            if (targetMethod.DeclaringType == typeof(IAbstractBusEntity) || targetMethod.DeclaringType == typeof(IBusEntity))
            {
                return targetMethod.Invoke(this.entitySet, BindingFlags.DoNotWrapExceptions, null, args, null);
            }

            string name = targetMethod.Name.Substring("get_".Length);
            object member;
            if (!this.members.TryGetValue(name, out member))
            {
                member = this.CreateMember(name, targetMethod.ReturnType);
                this.members.Add(name, member);
            }

            return member;
        }

        private static object Create(Type interfaceType, DataTable table, string typeName)
        {
            EntityProxy proxy = (EntityProxy)Create(interfaceType, typeof(EntityProxy));
            proxy.table = table;
            proxy.typeName = typeName;
            proxy.entitySet = new EntitySet(table, typeName);
            return proxy;
        }

        private object CreateMember(string name, Type type)
        {
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IDataAccessor<>))
            {
                return Activator.CreateInstance(typeof(DataAccessor<>).MakeGenericType(type.GetGenericArguments()), name);
            }

            if (type == typeof(IRelationAccessor))
            {
                return this.CreateRelation(name);
            }

            if (typeof(IAbstractBusEntity).IsAssignableFrom(type))
            {
                return Create(type, this.table, type.Name.Substring(1));
            }

            // the Data and Relations of an entity type
            return Create(type, this.table, this.typeName);
        }

        private IRelationAccessor CreateRelation(string name)
        {
            bool fromParent = name.StartsWith(ParentPrefix);
            if (!fromParent && !name.StartsWith(ChildPrefix))
            {
                return new RelationAccessor(name, true, element => true);
            }

            string otherType = name.Substring(fromParent ? ParentPrefix.Length : ChildPrefix.Length);
            string self = EntityTypes.RelationType(this.typeName);
            string other = EntityTypes.RelationType(otherType);
            string relation = fromParent ? self + "-" + other : other + "-" + self;
            return new RelationAccessor(relation, fromParent, element => EntityTypes.IsA(element.TypeName, otherType));
        }
    }
}
