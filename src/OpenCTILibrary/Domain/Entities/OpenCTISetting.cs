namespace OpenCTILibrary.Domain.Entities
{
    /// <summary>
    /// One setting of the user as the web service delivers it.
    /// </summary>
    public class OpenCTISetting
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }
}
