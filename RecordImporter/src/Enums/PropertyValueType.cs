namespace RecordImporter.Enums
{
    /// <summary>
    /// The kind of a value read from a source object, as ImportToDataTableConverter.GetValueType tells it.
    /// </summary>
    public enum PropertyValueType
    {
        CollectionType,
        DateTimeType,
        IntegerType,
        StringType,
        Unknown
    }
}
