namespace RecordImporter.Entities.PowerSchool
{
    /// <summary>The district call's answer: {"district":{...}}.</summary>
    public class PowerSchoolDistrictContainer
    {
        public PowerSchoolDistrictDetail district { get; set; }
    }

    /// <summary>The district; it becomes the organisation, found by uuid or by name.</summary>
    public class PowerSchoolDistrictDetail
    {
        public string name { get; set; }
        public string uuid { get; set; }
    }
}
