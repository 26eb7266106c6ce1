namespace GALREVAN.IndicatorService.Business.Configs
{
    /// <summary>
    /// The LiteDB file (ConnectionString) and the collection that indicators are stored in.
    /// </summary>
    public class IndicatorDbSettings
    {
        public string ConnectionString { get; set; } = "";
        public string CollectionName { get; set; } = "";
    }
}
