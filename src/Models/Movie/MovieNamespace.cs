// The movie models live in the media engine; this layer only names their namespace.
namespace MovieMaker.Models.Movie
{
}
