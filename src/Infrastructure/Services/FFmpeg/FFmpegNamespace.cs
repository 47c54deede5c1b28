// The ffmpeg services live outside this layer; this layer only names their namespace.
namespace MovieMaker.Infrastructure.Services.FFmpeg
{
}
