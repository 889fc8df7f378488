namespace torneTec.FlexRayMM.FlexRayDataModel.Interfaces
{
    /// <summary>
    /// How the sending of a frame is triggered.
    /// </summary>
    public enum EFrameTriggeringType
    {
        CYCLIC,
        ASYNC_MIXED,
        COND,
        EXISTING_NULL,
        EXISTING_PAYLOAD,
        SINGLE_SHOT,
        TRIG_FC,
    }
}
