/*
 * Declares undo and redo over pushed commands, with CanUndo and CanRedo checks and disposal.
 */
using System;

namespace MovieMaker.Bll.UndoRedo
{
    public interface IURControl:IDisposable
    {
        void Push(IExecuteCommand command);
        bool CanUndo();
        bool CanRedo();
        void Undo();
        void Redo();
    }
}
