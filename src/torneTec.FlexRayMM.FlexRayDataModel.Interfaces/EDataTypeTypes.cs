namespace torneTec.FlexRayMM.FlexRayDataModel.Interfaces
{
    /// <summary>
    /// The kind of data type that a signal's model block uses.
    /// </summary>
    public enum EDataTypeTypes
    {
        UDigi,
    }
}
