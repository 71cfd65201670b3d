namespace NorviRio
{
    public enum FieldType
    {
        ftString,
        ftCharacter,
        ftBoolean,
        ftInteger,
        ftShort,
        ftFloat,
        ftCurrency,
        ftDate,
        ftTime
    }

    /// <summary>
    /// One column of a query or report result.
    /// </summary>
    public class FieldInfo
    {
        public string fieldname;
        public FieldType fieldtype;
        public short size;
        public string displaylabel;
    }
}
