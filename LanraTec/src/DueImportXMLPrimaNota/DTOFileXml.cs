namespace DueImportXMLPrimaNota
{
    /// <summary>
    /// One invoice file found for import, with the outcome of its import.
    /// </summary>
    public class DTOFileXml
    {
        public string CompletePathAndFileName { get; set; }
        public bool IsOk { get; set; }
        public string ErrorString { get; set; }
    }
}
