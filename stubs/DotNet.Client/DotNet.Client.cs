// Stand-in for the DotNet.Client library that QuadaNia imports: nothing of it is called,
// so it holds only the namespace the import names.
namespace DotNet.Client
{
    internal static class Namespace
    {
    }
}
