// Stand-in for the maker's entity library, which can't be had here.
namespace GALREVAN.Framework.Entities.Metadata
{
    /// <summary>
    /// One measured value of an indicator: the raw value in FieldValues, its rating in
    /// FieldValueTexts and the thresholds in force in FieldSelectionValues.
    /// </summary>
    public class MetadataValue
    {
        public Guid Id { get; set; }
        public string? FieldName { get; set; }
        public string? FieldDisplayName { get; set; }
        public string? FieldValues { get; set; }
        public string? FieldValueTexts { get; set; }
        public List<MetaKeyValue> FieldSelectionValues { get; set; } = [];
    }

    public class MetaKeyValue
    {
        public string? Key { get; set; }
        public string? Value { get; set; }
    }
}
