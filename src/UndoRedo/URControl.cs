/*
 * Keeps undo and redo histories of commands, each of which builds a CommandModel that is sent
 * asynchronously over IPC to another process. Push clears the redo history, trims the undo history
 * to the configured limit and executes the command. Undo moves a command to the redo stack and
 * sends its UnExecute model; Redo moves it back and executes it again. After each send is queued,
 * AfterExecuteCmd runs at once, while AfterCPPCmd runs later with the reply. The limit comes from
 * the "UnReNum" setting, with a default of 50.
 */
namespace MovieMaker.Bll.UndoRedo
{
    using System;
    using System.Collections.Generic;
    using System.Configuration;
    using System.Linq;
    using MovieMaker.Communication;
    using MovieMaker.Communication.ITF;

    /// <summary>
    /// The undo redo ctrl.
    /// </summary>
    public class URControl : IURControl, IDisposable
    {
        /// <summary>
        /// The m ipc container.
        /// </summary>
        private IPCContainer m_ipcContainer;

        /// <summary>
        /// The undo stack.
        /// </summary>
        private Stack<IExecuteCommand> undoStack;

        /// <summary>
        /// The redo stack.
        /// </summary>
        private Stack<IExecuteCommand> redoStack;

        /// <summary>
        /// A non-empty non-numeric "UnReNum" value makes int.Parse throw, so construction fails.
        /// </summary>
        private int UnRedoNum = 50;
        public URControl(IPCContainer in_ipcContainer)
        {
            m_ipcContainer = in_ipcContainer;

            this.undoStack = new Stack<IExecuteCommand>();
            this.redoStack = new Stack<IExecuteCommand>();

            Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            var nUnRedoNumCfg = "UnReNum";

            if (config.AppSettings.Settings.AllKeys.Contains(nUnRedoNumCfg))
            {
                var nUnRedoStr = config.AppSettings.Settings[nUnRedoNumCfg].Value;
                if (!string.IsNullOrEmpty(nUnRedoStr))
                {
                    UnRedoNum = int.Parse(nUnRedoStr);
                }
            }
        }

        /// <summary>
        /// in_funAfterExecute runs right after SendAsync returns, not after the reply arrives;
        /// in_funAfterCPPCmd receives the reply text. The port defaults to iMovieMaker.
        /// </summary>
        private void PostAsync(CommandModel in_stCmd, Action in_funAfterExecute, Action<string> in_funAfterCPPCmd, EPort in_ePort = EPort.iMovieMaker)
        {
            m_ipcContainer.SendAsync(in_ePort, in_stCmd, (re) =>
            {
                if (in_funAfterCPPCmd != null)
                {
                    in_funAfterCPPCmd(re);
                }
            });

            if (in_funAfterExecute != null)
            {
                in_funAfterExecute();
            }
        }

        /// <summary>
        /// The push undo stack.
        /// </summary>
        /// <param name="command">
        /// The command.
        /// </param>
        private void PushUndoStack(IExecuteCommand command)
        {
            // The command is pushed before Execute runs, so if Execute throws it still stays on
            // the undo stack.
            this.undoStack.Push(command);
            CommandModel stCmd = command.Execute();
            PostAsync(stCmd, new Action(() =>
            {
                command.AfterExecuteCmd();
            }), new Action<string>((s) =>
            {
                command.AfterCPPCmd(s);
            }));
        }

        /// <summary>
        /// The push redo stack.
        /// </summary>
        /// <param name="command">
        /// The command.
        /// </param>
        private void PushRedoStack(IExecuteCommand command)
        {
            this.redoStack.Push(command);
            // Sends the model that reverses the command; it is the counterpart of Execute in
            // PushUndoStack.
            CommandModel stCmd = command.UnExecute();

            PostAsync(stCmd, new Action(() =>
            {
                command.AfterExecuteCmd();
            }), new Action<string>((s) =>
            {
                command.AfterCPPCmd(s);
            }));
        }

        /// <summary>
        /// The push.
        /// </summary>
        /// <param name="command">
        /// The command.
        /// </param>
        public void Push(IExecuteCommand command)
        {
            if (command == null)
            {
                return;
            }

            /////没有撤销操作，不能重做
            if (this.redoStack.Count > 0)
            {
                // Any new action drops the redo history, because it no longer follows the current
                // state.
                this.redoStack.Clear();
            }

            if (this.undoStack.Count >= UnRedoNum)
            {
                // ToArray lists the newest entry first. With the limit 50 and 50 entries, indices
                // 48 down to 0 are pushed back, keeping the 49 newest in their order and dropping
                // the oldest, so the new push brings the count back to 50.
                IExecuteCommand[] vTemp = undoStack.ToArray();
                undoStack.Clear();
                for (int i = UnRedoNum - 2; i >= 0; i--)
                {
                    undoStack.Push(vTemp[i]);
                }
            }

            this.PushUndoStack(command);
        }

        /// <summary>
        /// The can undo.
        /// </summary>
        /// <returns>
        /// The <see cref="bool"/>.
        /// </returns>
        public bool CanUndo()
        {
            return this.undoStack.Count > 0;
        }

        /// <summary>
        /// The can redo.
        /// </summary>
        /// <returns>
        /// The <see cref="bool"/>.
        /// </returns>
        public bool CanRedo()
        {
            return this.redoStack.Count > 0;
        }

        /// <summary>
        /// The undo.
        /// </summary>
        public void Undo()
        {
            if (this.undoStack.Count > 0)
            {
                // Commands reach the stacks only through Push, which refuses null, so this check
                // does not fail for them.
                IExecuteCommand command = this.undoStack.Pop();
                if (command != null)
                {
                    this.PushRedoStack(command);
                }
            }
        }

        /// <summary>
        /// The redo.
        /// </summary>
        public void Redo()
        {
            if (this.redoStack.Count > 0)
            {
                IExecuteCommand command = this.redoStack.Pop();
                if (command != null)
                {
                    this.PushUndoStack(command);
                }
            }
        }

        /// <summary>
        /// Only empties both stacks; neither the commands nor the IPC container are disposed.
        /// </summary>
        public void Dispose()
        {
            if (this.undoStack.Count > 0)
            {
                this.undoStack.Clear();
            }

            if (this.redoStack.Count > 0)
            {
                this.redoStack.Clear();
            }
        }
    }
}
