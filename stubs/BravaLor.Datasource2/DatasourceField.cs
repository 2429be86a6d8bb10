// Stand-in for the BravaLor Datasource2 host SDK (the maker's, not available here):
// the field description and the enums that TDatasourceBullhorn uses.
namespace BravaLor.Datasource2
{
    public class TDatasourceField
    {
        public string Identifier { get; set; }
        public string FieldLabel { get; set; }
        public TDatasourceFieldTypeEnum FieldType { get; set; }
        public bool Disabled { get; set; }
    }

    public enum TDatasourceLogLevelEnum
    {
        Trace,
        Debug,
        Info,
        Error
    }

    public enum TDatasourceStatusEnum
    {
        Querying
    }

    public enum TDatasourceFieldTypeEnum
    {
        Text,
        Phone,
        Organization,
        Email,
        Address,
        City,
        Country,
        URI
    }
}
