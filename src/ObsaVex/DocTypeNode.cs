namespace ObsaVex
{
  /// <summary>
  /// This is Document.Doctype in the webkit browser.
  /// This class isnt auto included in script#
  /// </summary>
  public abstract class DocTypeNode {
    /// <summary>
    /// Field names keep the DOM DocumentType casing: name, publicId, systemId.
    /// </summary>
    public string name;
    public string publicId;
    public string systemId;
  }
}
