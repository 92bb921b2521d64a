// Stand-in for namespaces of the client library that this project imports but takes no type from:
// each holds one internal marker so that the imports resolve.
namespace Codice
{
    internal static class NamespaceMarker { }
}

namespace Codice.CM.Common.Xlinks
{
    internal static class NamespaceMarker { }
}

namespace Codice.Client.BaseCommands.Update
{
    internal static class NamespaceMarker { }
}

namespace Codice.Client.Common.Connection
{
    internal static class NamespaceMarker { }
}

namespace Codice.Client.Common.Getfile
{
    internal static class NamespaceMarker { }
}

namespace Codice.Client.Common.PseudoUser
{
    internal static class NamespaceMarker { }
}
