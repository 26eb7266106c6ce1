namespace GALREVAN.IndicatorService.Business.Models
{
    /// <summary>
    /// One device's value of one parameter, with its rating and the thresholds in force then.
    /// </summary>
    public class MeasurementResultModel
    {
        public string? DeviceName { get; set; }
        public string? DeviceSerial { get; set; }
        public string? ParameterId { get; set; }
        public string? ParameterName { get; set; }
        public string? ParameterSymbol { get; set; }
        public int ThresholdStatus { get; set; }
        public decimal MeasurementValue { get; set; }
        public decimal? Min { get; set; }
        public decimal ThresholdMin { get; set; }
        public decimal ThresholdMax { get; set; }
        public decimal? Max { get; set; }
        public decimal MeasurementFrequency { get; set; }
    }
}
