/*
 * Declares a begin and end pair for bracketing work as one transaction.
 */
namespace MovieMaker.Bll.UndoRedo
{
    public interface ITransaction
    {
        void BeginTransaction();
        void EndTransaction();
    }
}
