namespace OpenCTILibrary.Domain.Entities
{
    /// <summary>
    /// A phone number with its parts. All parts start empty, never null.
    /// </summary>
    public class OpenCTIObject_Number
    {
        public string Number { get; set; } = "";
        public string LocalNumber { get; set; } = "";
        public string AreaCode { get; set; } = "";
        public string CountryCode { get; set; } = "";
    }
}
