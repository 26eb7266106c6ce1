namespace GALREVAN.IndicatorService.Entities
{
    /// <summary>
    /// The rating of a value against its threshold config, stored as its number in FieldValueTexts.
    /// </summary>
    public enum ThresholdStatus
    {
        Normal = 0,
        BeneathThreshold,
        LowThreshold,
        HighThreshold,
        ExceedThreshold
    }
}
