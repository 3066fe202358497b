/*
 * Defines the two plugin kinds, with explicit values 0 and 1.
 */
namespace LordeVan.XStream.Library
{
    public enum PLUGINTYPE { BATCH=0, QUEUE=1 };
}
