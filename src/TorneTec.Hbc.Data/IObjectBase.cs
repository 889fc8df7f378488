namespace TorneTec.Hbc.Data
{
    /// <summary>
    /// One element of a data structure. Its attributes are read and written through <see cref="IDataAccessor{T}"/>,
    /// its links through <see cref="IRelationAccessor"/>.
    /// </summary>
    public interface IObjectBase
    {
    }
}
