namespace SBRLibrary
{
    /// <summary>
    /// The data of one form, as the mapping populates it for an instance.
    /// </summary>
    public class DataObject
    {
        public string FormType { get; set; }
        public string SubFormType { get; set; }
        public int Year { get; set; }
    }
}
