// Stand-in for the OWIN request context (Microsoft.Owin), which the server method may be handed; the NuGet
// package cannot be restored here.
namespace Microsoft.Owin
{
    public interface IOwinResponse
    {
        string ContentType { get; set; }
    }

    public interface IOwinContext
    {
        IOwinResponse Response { get; }
    }
}
