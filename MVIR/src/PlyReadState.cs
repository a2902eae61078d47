/*
 * Lists the PLY reading stages, from magic number and format through header and element body to
 * end.
 */
namespace MVIR
{
    public enum PlyReadState
    {
        MagicNumber,

        Format,

        Header,

        ElementBody,

        End,
    }
}
