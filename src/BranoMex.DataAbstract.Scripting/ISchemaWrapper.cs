namespace BranoMex.DataAbstract.Scripting
{
  // A script wrapper over a schema object (or a delta), which lists unwrap back to that object.
  public interface ISchemaWrapper
  {
    /// <summary>
    /// Unwrap stores this in place of the wrapper when a script fills a list.
    /// </summary>
    object Native { get; }
  }
}
