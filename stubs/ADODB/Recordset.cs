// Stand-in for Microsoft ActiveX Data Objects (ADO COM is not on Mono/Linux): the Recordset type
// and the base interfaces that src/ADODB's interop interfaces need.
namespace ADODB
{
    public interface _ADO
    {
    }

    public interface Fields20 : _ADO
    {
    }

    /// <summary>
    /// A recordset; CxtbllAccess hands it on without reading it (issue #12 brings its contents).
    /// </summary>
    public class Recordset
    {
    }
}
