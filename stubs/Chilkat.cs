// Stand-in for the Chilkat e-mail library: the one call the program makes, its destructor.
internal struct CkEmail { }

internal static unsafe partial class Module1
{
    internal static void CkEmailDestruct(CkEmail* self)
    {
    }
}
