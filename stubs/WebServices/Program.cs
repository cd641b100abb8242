// Stand-in for the servers the app calls (the DataGate and the map web services): starts them on
// 127.0.0.1 (port from --urls, env WEBSERVICES_PORT, or 5080).
namespace WebServices
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            Server.Build(args).Run();
        }
    }
}
