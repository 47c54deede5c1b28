/*
 * Declares an undoable command whose Execute and UnExecute each return a CommandModel, plus
 * transaction and after-execution hooks.
 */
using MovieMaker.Communication;

namespace MovieMaker.Bll.UndoRedo
{
    public interface IExecuteCommand
    {
        CommandModel Execute();
        CommandModel UnExecute();

        void BeginTransaction();
        void EndTransaction();

        void AfterExecuteCmd();
        void AfterCPPCmd(string msg);
    }
}
