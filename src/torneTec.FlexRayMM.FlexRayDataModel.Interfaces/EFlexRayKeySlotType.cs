namespace torneTec.FlexRayMM.FlexRayDataModel.Interfaces
{
    /// <summary>
    /// The key-slot role of a frame.
    /// </summary>
    public enum EFlexRayKeySlotType
    {
        NONE,
        KEY_PAYLOAD_0,
    }
}
