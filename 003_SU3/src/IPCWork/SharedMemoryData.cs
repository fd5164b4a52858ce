/*
 * Names the two sides of the message exchange, its shared-memory channels and its signal and map
 * kinds. Values follow member order from 0, so reordering the members renumbers them.
 */
namespace SU3.IPCWork
{
    public enum ReceiverType
    {
        Client,
        Engine
    }

    public enum SenderType
    {
        Client,
        Engine
    }

    public enum SharedMemoryType
    {
        SU3_Request = 0,
        SU3_Response,
        SU3_HeartBeat,
        SU3_Progress,
    }
}

namespace SU3
{
    public enum SignalType
    {
        SU3_CLIENT_SIGNAL = 0,
        SU3_SERVER_SIGNAL,
        SU3_PROGRESS_SIGNAL
    }

    public enum MapType
    {
        SU3_CLIENT = 0,
        SU3_SERVER,
        SU3_PROGRESS
    }
}
