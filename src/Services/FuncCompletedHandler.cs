/*
 * Declares the handler signature for completion events that carry FuncCompletedEventArgs.
 */
namespace MovieMaker.Bll.Services
{
    public delegate void FuncCompletedHandler(object sender, FuncCompletedEventArgs e);
}
