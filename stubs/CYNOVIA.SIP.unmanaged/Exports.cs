// Stand-in for the native library CYNOVIA.SIP.unmanaged.dll: its exported entry point
// CreateMediaGateway, which MediaGatewayDLL calls by reflection in place of the P/Invoke.

namespace CYNOVIA.SIP.unmanaged
{
    public static class Exports
    {
        public static int CreateMediaGateway(out IMediaGateway mg)
        {
            mg = new MediaGateway();
            return 0;
        }
    }
}
