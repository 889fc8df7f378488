namespace torneTec.FlexRayMM.FlexRayDataModel.Interfaces
{
    /// <summary>
    /// The coded data type of a signal.
    /// </summary>
    public enum EDataTypes
    {
        UNDEFINED,
        UDATA8,
        SDATA8,
        UDATA16,
        SDATA16,
        UDATA32,
        SDATA32,
        UDATA64,
        SDATA64,
        SINGLE,
        DOUBLE,
        STRING,
        CHAR32,
    }
}
