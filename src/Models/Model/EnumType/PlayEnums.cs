/*
 * Enums for playback state and for the playback operations that can be requested.
 */
namespace MovieMaker.Models.Model.EnumType
{
    public enum PlayStatus
    {
        Play,
        Pause,
        Stop
    }

    public enum PlayOperationTypes
    {
        Back,
        Next,
        Pause,
        Stop,
        OpenAndRePlay
    }
}
