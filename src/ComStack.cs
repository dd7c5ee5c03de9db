/*
 * Keeps the undo and redo history and runs each command on a new worker thread. ExecuteCommand,
 * Undo and Redo enqueue the thread in _CommandOrder before starting it, then update the two stacks
 * on the caller's thread without waiting for the command to finish. CommandAction makes each
 * thread wait until it is at the head of the queue and then take the mutex. It marks the GUI busy
 * and runs the action. In a finally block it frees the GUI, releases the mutex and dequeues
 * itself.
 */
using System;
using System.Threading;
using System.Collections;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;

//=====================================================================================
// COMMANDS STACK 
//=====================================================================================
namespace WinLibrarian
{
    /// <summary>
    /// Undo and redo history. Each command runs on its own new thread, and a mutex lets only one
    /// run at a time; they run in the order they were started.
    /// </summary>
    public class ComStack
    {
        // FIELDS 
        //------------------------------------------------------------
        Stack _UndoStack = new Stack();
        Stack _RedoStack = new Stack();
        /// <summary>
        /// Static, like the queue, so both are shared by every ComStack instance.
        /// </summary>
        private static Mutex _CommandInterlock = new Mutex();
        /// <summary>
        /// The command threads in the order they were started. The mutex alone is not FIFO, so each
        /// thread waits until it is at the head before taking it.
        /// </summary>
        private static Queue _CommandOrder = new Queue();

        /// <summary>
        /// Set by BlockConcurrentAction on the GUI thread for the span of each command.
        /// </summary>
        private bool _command_active = false;
        public bool CommandActive
        {
            get { return _command_active; }
            set { _command_active = value; }
        }

        // NOTIFICATIONS 
        //------------------------------------------------------------
        public delegate void UndoStackChangedDelegate(object source);
        public event UndoStackChangedDelegate UndoStackChanged;

        // STACK BLOCK COMMAND ACTIONS
        //------------------------------------------------------------
        private void BlockConcurrentAction(bool enable)
        {
            // Called from worker threads, so it posts itself with BeginInvoke and returns without
            // waiting; the cursor and flag change when the GUI thread processes the post.
            if (!App.OnGUIThread())
            {
                Application.Current.Dispatcher.BeginInvoke(
                    System.Windows.Threading.DispatcherPriority.Normal,
                    new Action<bool>(BlockConcurrentAction), enable);
            }
            else
            {
                Mouse.OverrideCursor = enable ? Cursors.Wait : null;
                CommandActive = enable;
                Window1 win = (Window1)Application.Current.MainWindow;
                // CommandActive is set before this call, so the menu update sees the new value.
                win.SetInitialMenuState();
            }
        }

        private enum ComAction {Exec, Undo, Redo };

        private void CommandAction(object comobj, ComAction act)
        {
            Command com = comobj as Command;

            lock (_CommandOrder)
            {
                // Monitor.Wait releases the lock while waiting. Each PulseAll from a finishing
                // thread wakes every waiter, and only the thread now at the head goes on. The
                // thread was enqueued before Start, so it is always found in the queue.
                while (_CommandOrder.Peek() != Thread.CurrentThread)
                    Monitor.Wait(_CommandOrder);
            }
            // Taken after the queue turn; the same thread releases it in the finally block, as a
            // Mutex requires.
            _CommandInterlock.WaitOne();
            BlockConcurrentAction(true);
            try
            {
                switch (act)
                {
                    case ComAction.Exec: com.Execute(); break;
                    // The casts hold because only UndoableCommand objects are ever pushed onto the
                    // stacks.
                    case ComAction.Undo: ((UndoableCommand)com).Undo(); break;
                    case ComAction.Redo: ((UndoableCommand)com).Redo(); break;
                }
            }
            finally
            {
                // Runs even when the command throws, so the GUI is unblocked and the next queued
                // thread can proceed.
                BlockConcurrentAction(false);
                _CommandInterlock.ReleaseMutex();
                lock (_CommandOrder)
                {
                    _CommandOrder.Dequeue();
                    Monitor.PulseAll(_CommandOrder);
                }
            }
        }

        // execute command
        //------------------------------------------------------------
        private void ExecTask(object comobj)
        {
            CommandAction(comobj, ComAction.Exec);
        }

        // undo command
        //------------------------------------------------------------
        private void UndoTask(object comobj)
        {
            CommandAction(comobj, ComAction.Undo);
        }

        // redo command
        //------------------------------------------------------------
        private void RedoTask(object comobj)
        {
            CommandAction(comobj, ComAction.Redo);
        }

        //------------------------------------------------------------
        public void ExecuteCommand(Command com)
        {
            Thread ComExecuteThread = new Thread(new
                ParameterizedThreadStart(ExecTask));
            lock (_CommandOrder)
                _CommandOrder.Enqueue(ComExecuteThread);
            ComExecuteThread.Start(com);

            // Pushed while its thread may still be running, so the stacks show requested commands;
            // the queue keeps a following Undo from running before this Execute finishes.
            if (com is UndoableCommand)
            {
                // save in undo stack, clear redo stack
                _UndoStack.Push(com);
                // A new command discards the redo history.
                _RedoStack.Clear();
                if (UndoStackChanged != null)
                    UndoStackChanged(this);
            }
        }

        //------------------------------------------------------------
        public void Undo()
        {
            if (_UndoStack.Count > 0)
            {
                UndoableCommand com = _UndoStack.Pop() as UndoableCommand;
                // start undo processing thread
                Thread undoThread = new
                    Thread(new ParameterizedThreadStart(UndoTask));
                lock (_CommandOrder)
                    _CommandOrder.Enqueue(undoThread);
                // The command moves to the redo stack at once; the undo itself runs later, on its
                // thread, in queue order.
                undoThread.Start(com);

                //	move onto redo stack
                _RedoStack.Push(com);
                if (UndoStackChanged != null)
                    UndoStackChanged(this);
            }
        }

        //------------------------------------------------------------
        public void Redo()
        {
            if (_RedoStack.Count > 0)
            {
                UndoableCommand com = _RedoStack.Pop() as UndoableCommand;
                // start redo processing thread
                Thread redoThread = new
                    Thread(new ParameterizedThreadStart(RedoTask));
                lock (_CommandOrder)
                    _CommandOrder.Enqueue(redoThread);
                redoThread.Start(com);

                // move onto undo stack
                _UndoStack.Push(com);
                if (UndoStackChanged != null)
                    UndoStackChanged(this);
            }
        }

        //------------------------------------------------------------
        public bool UndoAvailable
        {
            get
            {
                return _UndoStack.Count > 0;
            }
        }

        //------------------------------------------------------------
        public string NextUndoText
        {
            get
            {
                // An empty string when there is nothing to undo, so callers can show the text
                // without a check.
                if (!UndoAvailable)
                    return "";
                return ((UndoableCommand)_UndoStack.Peek()).Text;
            }
        }

        //------------------------------------------------------------
        public bool RedoAvailable
        {
            get
            {
                return _RedoStack.Count > 0;
            }
        }

        //------------------------------------------------------------
        public string NextRedoText
        {
            get
            {
                if (!RedoAvailable)
                    return "";
                return ((UndoableCommand)_RedoStack.Peek()).Text;
            }
        }
    }
}
