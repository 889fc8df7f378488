namespace TorneTec.Hbc.Data
{
    /// <summary>
    /// A write transaction of an <see cref="Access"/>.
    /// </summary>
    public interface IAccessTransaction
    {
    }

    /// <summary>
    /// What reverts the changes of an ended write transaction.
    /// </summary>
    public interface IUndoRedo
    {
    }
}
