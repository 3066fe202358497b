namespace LordeVan.XStream.Library.Internal
{
    /// <summary>
    /// Base of the internal providers that ReferenceLoader.runThread starts by name.
    /// </summary>
    public abstract class InternalProvider
    {
    }
}
