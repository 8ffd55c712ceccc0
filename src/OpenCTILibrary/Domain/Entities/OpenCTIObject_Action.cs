namespace OpenCTILibrary.Domain.Entities
{
    /// <summary>
    /// A managed call with its state (Perform, an OpenCTIEnum.CallState value).
    /// </summary>
    public class OpenCTIObject_Action
    {
        public int Perform { get; set; }
        public OpenCTIObject_Call Call { get; set; }
    }
}
